/*
 * Builds the SCRN request text from a format, a request counter and a block number, each written
 * as two hex digits.
 */
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Remote.Messages;

namespace Obtarel.Pmu.Concentrator.Remote.Commands
{
    public class ScreenRequestCommand : AsciiCommand
    {
        private readonly ScreenDataFormat _dataFormat;
        private readonly int? _requestId;
        private readonly int? _blockNo;

        public ScreenRequestCommand(ScreenDataFormat format, int? requestId = null, int? blockNumber = null)
        {
            _dataFormat = format;
            _requestId = requestId;
            _blockNo = blockNumber;
        }

        protected override string GetCommandTextImpl()
        {
            byte format = (byte)_dataFormat;
            var requestId = (byte)(_requestId ?? 0);
            // A missing block number becomes FF, which the manager sends to request every block.
            // The casts keep only the low byte, so a request id of 300 (0x12C) is sent as 2C.
            var blockNo = (byte)(_blockNo ?? 0xFF);
            return "SCRN{0:X2}{1:X2}{2:X2}".FormatWith(format, requestId, blockNo);
        }
    }
}
