/*
 * Builds the ASCII command that confirms a range of device log entries back to the device.
 */
using System;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.Logs.Commands
{
    internal class LogConfirmationCommand : AsciiCommand
    {
        private readonly Range<UInt32> _range;

        public LogConfirmationCommand(Range<UInt32> itemsToConfirm)
        {
            _range = itemsToConfirm;
        }

        protected override string GetCommandTextImpl()
        {
            // For example, range 0x1A to 0x2F gives "LG001A002F" followed by its CCITT CRC.
            return "LG{0:X4}{1:X4}".FormatWith(_range.Start, _range.End).AppendCrcCCITT();
        }
    }
}
