using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Watchdog;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    /// <summary>
    /// Sends the two expected checksums so the device can compare them against what it has
    /// programmed. Each value is written as four uppercase hex digits.
    /// </summary>
    class FlashRequestFinalCrcCommand : AsciiCommand
    {
        private readonly ushort _crcInt;
        private readonly ushort _crcExt;

        public FlashRequestFinalCrcCommand(ushort crcInt, ushort crcExt)
        {
            _crcInt = crcInt;
            _crcExt = crcExt;
        }

        protected override string GetCommandTextImpl()
        {
            return "FWCRC?{0:X4}{1:X4}".FormatWith(_crcInt, _crcExt);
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
