/*
 * Unit identity decoded from a WHO? reply: the network id and two raw build numbers; ToString
 * shows the firmware build as the last part of v1.0.
 */
using Obtarel.Conversion;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	public class SimpleFirmwareInfo : IDeviceFirmwareInfo
	{
		public override string ToString ()
		{
			return "NetworkID:{0},BootFW:rev.{1},FW:v1.0.{2}".FormatWith(NetworkId, BootloaderFWBuild, FWBuildRaw);
		}

		public byte NetworkId { get; set; }
		public ushort BootloaderFWBuild { get; set; }
		public ushort FWBuildRaw { get; set; }
	}
}
