/*
 * Frames a firmware-upload request for one unit. Data is PU, the serial left-padded with zeros to
 * eight characters, then the subclass message, and the base class adds the SWFU cookie, the hex
 * total length and the trailing CRC.
 */
using JetBrains.Annotations;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	public abstract class CommandWrapper : AsciiCookieBinaryCrcCommand
	{
		private readonly string _serialNo;

		public CommandWrapper (string serialNo)
			: base(LengthIncludes.All)
		{
			_serialNo = serialNo;
		}

		public override string Cookie
		{
			get { return "SWFU"; }
		}

		public override string Data
		{
			get { return "PU{0}{1}".FormatWith (_serialNo.PadLeft (8, '0'), GetActualMessage ()); }
		}
		
		protected abstract string GetActualMessage ();
	}
}
