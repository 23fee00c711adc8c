/*
 * Immutable result of one printout transfer step, identifying the printer and the block. By
 * default the constructor marks the step successful with error code 0. Callers pass isSuccess
 * false and a code to record a failure.
 */
using Obtarel.Collections;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Messages
{
    public class PrintoutTransferMessage
    {
        private readonly int _printerId;
        private readonly int _blockId;
        private readonly int _errorCode;
        private readonly bool _isSuccess;
        public int PrinterId { get { return _printerId; } }
        public int BlockId { get { return _blockId; } }
        public int ErrorCode { get { return _errorCode; } }
        public bool IsSuccess { get { return _isSuccess; } }

        public PrintoutTransferMessage(int printerId, int blockId, bool isSuccess  = true, int errorCode = 0)
        {
            _printerId = printerId;
            _blockId = blockId;
            _errorCode = errorCode;
            _isSuccess = isSuccess;
        }

    }
}
