/*
 * Fetches the extended header list through the block-download base. Each request names only a
 * block number, any non-null block is kept, and a block of 16308 bytes counts as full, so the
 * download goes on past it.
 */
using Obtarel.Collections;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal class HeaderListDownloadFSM : BlockDownloadFSM<HeaderListRequestCommand, HeaderListDownloadBlock>
    {
        private readonly IIndexable<RecordListEntry> _recList;

        public HeaderListDownloadFSM(IDeviceInfo devInfo, IIndexable<RecordListEntry> recList, int timeoutMs, bool forceDownloadInBlocks = true)
            : base(devInfo, timeoutMs, forceDownloadInBlocks, GetExpectedNumberOfBLocks(recList))
        {
            _recList = recList;
        }

        /// <summary>
        /// Adding 9 before the integer division by 18 rounds to the nearest value: 27 entries give
        /// 36 / 18 = 2, 26 entries give 1, and an empty list gives 0, which leaves the reported
        /// progress at 0.
        /// </summary>
        public static int GetExpectedNumberOfBLocks(IIndexable<RecordListEntry> recList)
        {
            // 16308 bytes at a time. Each record takes 16 + 2 bytes.
            return (recList.Length + 9) / 18;
        }

        protected override int BlockSize => 16308;

        protected override HeaderListRequestCommand CreateCommand(int blockNumber)
        {
            return new HeaderListRequestCommand(blockNumber);
        }

        protected override bool IsBlockValid(HeaderListDownloadBlock block)
        {
            return block != null;
        }

        protected override string FSMName => "Extended rec. list";
    }
}
