/*
 * Requests one block of a record. The body is "DLRC" followed by the record number and the block
 * number, each written as four hex digits.
 */
using Obtarel.Extensions;
using Obtarel.Connections.Commands;


namespace Obtarel.Weld.Communication.Commands
{
    /// <summary>
    /// Typical response DLRC,0003,0032,0048,0050,0064,0055,0067,0021,0056, ... ,33A3
    /// </summary>
    public class RecordRequestCommand : AsciiCommandWrapper
    {
        private readonly int _recordNo;
        private readonly int _blockNo;

        public RecordRequestCommand(int recordNo, int blockNo = 0)
        {
            this._recordNo = recordNo;
            this._blockNo = blockNo;
        }

        protected override string GetActualMessage()
        {
            // Record 3, block 1 gives "DLRC00030001".
            return "DLRC{0:X4}{1:X4}".FormatWith(this._recordNo, this._blockNo);
        }
    }
}
