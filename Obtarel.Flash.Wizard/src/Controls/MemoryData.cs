/*
 * Keeps one BlockStatus per block in a fixed-size array and raises StatusChanged only when
 * SetStatus really changes a block's value. The event arguments carry the block number and its new
 * status. Handlers run synchronously on whichever thread calls SetStatus.
 */
using System;

namespace Obtarel.Flash.Wizard.Controls
{
    public enum BlockStatus : byte
    {
        Empty = 0,
        ContainsData = 1,
        DataSent = 2,
    }

    public class MemoryData
    {
        private readonly BlockStatus[] _blocks;

        /// <summary>
        /// Every block starts as Empty, because Empty is the enum's zero value and new arrays are
        /// zero-filled.
        /// </summary>
        public MemoryData(int numberOfBlocks)
        {
            _blocks = new BlockStatus[numberOfBlocks];
        }

        public void SetStatus(int blockNumber, BlockStatus status)
        {
            if (blockNumber >= _blocks.Length)
            {
                throw new ArgumentOutOfRangeException("blockNumber");
            }

            // Writing the same status again changes nothing and raises no event, so listeners see
            // real transitions only.
            if (_blocks[blockNumber] != status)
            {
                _blocks[blockNumber] = status;
                OnStatusChanged(blockNumber, status);
            }
        }

        public int Length { get { return _blocks.Length; } }
        public BlockStatus this[int index] { get { return _blocks[index]; } }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        private void OnStatusChanged(int blockNumber, BlockStatus status)
        {
            // Copying the delegate to a local first means a handler removed after the null check
            // cannot leave a null to invoke.
            var evt = StatusChanged;
            if (evt != null)
            {
                evt(this, new StatusChangedEventArgs(blockNumber, status));
            }
        }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        private readonly BlockStatus _status;
        private readonly int _blockNumber;

        public BlockStatus Status { get { return _status; } }
        public int BlockNumber { get { return _blockNumber; } }

        public StatusChangedEventArgs(int blockNumber, BlockStatus status)
        {
            _status = status;
            _blockNumber = blockNumber;
        }
    }
}
