/*
 * Downloads one record from the device through the block-download base. Each request asks for a
 * record number and a block number, and a block of 16384 bytes counts as full. Blocks that carry a
 * different record number are rejected as invalid. The entry-based constructor derives the request
 * number from the entry and estimates the block count from its raw addresses.
 */
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal class RecordDownloadFSM : BlockDownloadFSM<RecordRequestCommand, RecordDownloadBlock>
    {
        private readonly IRecordListEntry _entry;
        private readonly int _recordNumber;

        public RecordDownloadFSM(IDeviceInfo devInfo, IRecordListEntry entry, int timeoutMs, bool forceDownloadInBlocks = true)
            : this(devInfo, entry.RecordNumberNative + 1, timeoutMs, forceDownloadInBlocks, GetExpectedNumberOfBLocks(entry))
        {
            _entry = entry;
        }

        public static int GetExpectedNumberOfBLocks(IRecordListEntry entry)
        {
            if (entry == null)
                return 1;

            // Adding half a block rounds the byte span to the nearest block count: start 16384 and
            // end 49152 give (32768 + 8192) / 16384 = 2. A zero address, or an end not above the
            // start, yields 0, which keeps the reported progress at 0.
            if (entry.RawEndAddress != 0 && entry.RawStartAddress != 0 && entry.RawEndAddress > entry.RawStartAddress)
                return (int)(entry.RawEndAddress - entry.RawStartAddress + 8192) / 16384;

            return 0; // record is empty
        }

        public RecordDownloadFSM(IDeviceInfo devInfo, int recordNumber, int timeoutMs, bool forceDownloadInBlocks = true, int expectedNumberOfBlocks = 528)
            : base(devInfo, timeoutMs, forceDownloadInBlocks, expectedNumberOfBlocks)
        {
            _recordNumber = recordNumber;
        }

        protected override int BlockSize => 16384;

        protected override RecordRequestCommand CreateCommand(int blockNumber)
        {
            return new RecordRequestCommand(_recordNumber, blockNumber);
        }

        protected override bool IsBlockValid(RecordDownloadBlock block)
        {
            return block != null && block.DLRecordNumber == _recordNumber;
        }

        protected override string FSMName
        {
            get
            {
                switch (_recordNumber)
                {
                    case 0: return "Record list";
                    case 65535: return "Flash";
                    default:
                        return "Record";
                }
            }
        }
    }
}
