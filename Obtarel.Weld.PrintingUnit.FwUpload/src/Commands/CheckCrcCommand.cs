using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	/// <summary>
	/// 	Command to check the internal and external flash CRC
	/// </summary>
	internal class CheckCrcCommand : CommandWrapper
	{
		private readonly FlashCrcValues _crc;

		public CheckCrcCommand (string serial, FlashCrcValues crc)
			: base(serial)
		{
			_crc = crc;
		}

		protected override string GetActualMessage()
		{
			return "CRC?{0:X4}{1:X4}".FormatWith(_crc.Internal, _crc.External);
		}
	}
}
