/*
 * Holds one downloaded block of the header list: its block number and its bytes wrapped as an
 * indexable sequence. ToString reports the block number and the data length for logs. It
 * implements the partial-block interface, so it can be handled alongside record blocks.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Messages
{
    public class HeaderListDownloadBlock : IPartialDataBlock
    {
        private readonly int _blockNumber;
        private readonly IIndexable<byte> _data;
        public int BlockNumber { get { return _blockNumber; } }
        public IIndexable<byte> Data { get { return _data; } }
        public HeaderListDownloadBlock(int blockNo, byte[] data)
        {
            _blockNumber = blockNo;
            _data = data.AsIndexable();
        }
        public override string ToString()
        {
            return "HeaderDownloadBlock (block:{0},length:{1})".FormatWith(_blockNumber, _data.Length);
        }
    }
}
