/*
 * Holds one downloaded block of a record: the record number, the block number and the bytes as an
 * indexable sequence. It implements the partial-block interface, so code that handles numbered
 * blocks can treat it like a header-list block. ToString reports the record, the block and the
 * length for logging.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Messages
{
    public class RecordDownloadBlock : IPartialDataBlock
    {
        private readonly int _recordNumber;
        private readonly int _blockNumber;
        private readonly IIndexable<byte> _data;


        public int DLRecordNumber { get { return _recordNumber; } }
        public int BlockNumber { get { return _blockNumber; } }
        public IIndexable<byte> Data { get { return _data; } }

        public RecordDownloadBlock(int recNo, int blockNo, byte[] data)
        {
            _recordNumber = recNo;
            _blockNumber = blockNo;
            _data = data.AsIndexable();
        }
        public override string ToString()
        {
            return "RecDownloadBlock (rec:{0},block:{1},length:{2})".FormatWith(_recordNumber, _blockNumber, _data.Length);
        }
    }
}
