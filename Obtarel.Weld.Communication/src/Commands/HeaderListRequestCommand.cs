/*
 * Requests one block of the header list; the body is "DHDR" followed by the block number as at
 * least four uppercase hex digits.
 */
using Obtarel.Extensions;
using Obtarel.Connections.Commands;

namespace Obtarel.Weld.Communication.Commands
{
    /// <summary>
    /// Typical response DHDR,0000,0032,0097,0064,0090,0160,0278,0170,0020,0078,0105,0013,0011,0,0,0,0,0,0,0,0,0,684A
    /// </summary>
    public class HeaderListRequestCommand : AsciiCommandWrapper
    {
        private readonly int _blockNo;

        public HeaderListRequestCommand(int blockNo = 0)
        {
            this._blockNo = blockNo;
        }

        protected override string GetActualMessage()
        {
            // Block 18 gives "DHDR0012", and values above 0xFFFF print more than four digits.
            return "DHDR{0:X4}".FormatWith(this._blockNo);
        }
    }
}
