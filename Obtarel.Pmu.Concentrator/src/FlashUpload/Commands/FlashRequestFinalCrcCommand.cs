using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Watchdog;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    /// <summary>
    /// Sends the expected checksums, internal and external or the one of a single-region device, so
    /// the device can compare them against what it has
    /// programmed. Each value is written as four uppercase hex digits.
    /// </summary>
    class FlashRequestFinalCrcCommand : AsciiCommand
    {
        private readonly ushort _crcInt;
        private readonly ushort? _crcExt;

        /// <summary>
        /// A device with one flash region sends one checksum.
        /// </summary>
        public FlashRequestFinalCrcCommand(ushort crc)
        {
            _crcInt = crc;
        }

        public FlashRequestFinalCrcCommand(ushort crcInt, ushort crcExt)
        {
            _crcInt = crcInt;
            _crcExt = crcExt;
        }

        protected override string GetCommandTextImpl()
        {
            return _crcExt.HasValue ? "FWCRC?{0:X4}{1:X4}".FormatWith(_crcInt, _crcExt.Value) : "FWCRC?{0:X4}".FormatWith(_crcInt);
        }

        public override IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield return CommandOptions.CanSendDuringFlashUpload;
            }
        }
    }
}
