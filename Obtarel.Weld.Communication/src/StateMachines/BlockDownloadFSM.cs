using log4net;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Threading;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal abstract class BlockDownloadFSM<TCommand, TBlock>
        : IProducer<TCommand>, IStoppable, IConsumer<TBlock>, ICancellableFSM<IIndexable<TBlock>>, IDisposable
        where TCommand : class, IPortCommand
        where TBlock : class, IPartialDataBlock
    {
        private const int RETRY_COUNT = 10;

        private readonly ILog Log;

        private readonly IDeviceInfo _devInfo;
        private readonly ICapabilities _devCapabilities;

        private readonly FutureValue<TBlock> _futureResponse = new FutureValue<TBlock>();

        private readonly int _timeoutMs;
        private readonly int _expectedNumberOrBlocks;
        private readonly bool _forceDownloadInBlocks;

        private volatile bool _shouldCancel;
        private volatile TBlock _lastBlockReceived;
        private volatile TBlock _maxBlockReceived;

        // we use synchronized list because we don't want to protect it with a lock (we want to send commands immediately once
        // we receive a response, without waiting for the rest to finish processing
        private readonly IList<TBlock> _receivedBlocks = new SyncList<TBlock>();

        /// <summary>
        /// For derived classes
        /// </summary>
        protected abstract int BlockSize
        {
            get;
        }

        protected abstract TCommand CreateCommand(int blockNumber);

        /// <param name="block">Block to examine</param>
        /// <returns><b>True</b> if the given block belongs to the currently downloaded entity, otherwise <b>false</b></returns>
        protected abstract bool IsBlockValid(TBlock block);

        public event EventHandler<ProducedItemEventArgs<TCommand>> ItemProduced = delegate { };

        public BlockDownloadFSM(IDeviceInfo devInfo, int timeoutMs, bool forceDownloadInBlocks = true, int expectedNumberOrBlocks = 528)
        {
            _devInfo = devInfo;
            _devCapabilities = CapabilitiesFactory.CreateFor(devInfo);

            _timeoutMs = timeoutMs;
            _expectedNumberOrBlocks = expectedNumberOrBlocks;
            _forceDownloadInBlocks = forceDownloadInBlocks;

            Log = LogManager.GetLogger(GetType());
        }

        protected virtual string FSMName => "Data download";

        public async Task<ProcedureResult<IIndexable<TBlock>>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {
            if (_forceDownloadInBlocks)
                return await DownloadInBlocks(stateChangeListener);
            return await DownloadEntireRecord(stateChangeListener);
        }

        private async Task<ProcedureResult<IIndexable<TBlock>>> DownloadInBlocks(Action<IStateInfo> stateChangeListener)
        {
            // temporary variable to hold the results returned by concurrent method calls (in loops below)
            ResultWrapper<TBlock> response = null;

            int blockNo = 1;
            // because downloading in blocks sometimes miss a block, we'll check if we're missing some at the end, and
            // keep requesting. If the last block length is "incorrect" (smaller then it should be), we're done; otherwise we'll
            // request the blocks after it, until we get a response that ends with a shorter block
            do
            {
                int retryCount = RETRY_COUNT;
                // we'll try this several times, in case of failiure. If we fail everytime, this
                // method must return.
                do
                {
                    _futureResponse.ResetValue();

                    var command = CreateCommand(blockNo);
                    ItemProduced(this, new ProducedItemEventArgs<TCommand>(command));

                    response = await _futureResponse.GetValueAsync(_timeoutMs);
                    Log4NetExt.Info(Log, "Response received: ", response.ToString());

                    if (_shouldCancel || response.Type == ResultWrapperType.Value)
                        break;

                } while (retryCount-- > 0);

                if (response.Type == ResultWrapperType.Value)
                {
                    UpdateProgress(stateChangeListener);
                }
                else
                {
                    // we've failed too many times - let's return what we have so far, if anything...
                    PRType type = ProcedureResult.GetResultTypeFromParserResult(response.Type);
                    IIndexable<TBlock> value = _receivedBlocks.ToArray().AsIndexable();

                    ProcedureError error = new ProcedureError
                    {
                        ParserName = GetType().Name,
                        ShortMessage = "Timeout while waiting for block {0} in {1}".FormatWith(blockNo, this)
                    };

                    return new ProcedureResult<IIndexable<TBlock>>(type, value, error);
                }

                while (ReceivedBlock(blockNo))
                    blockNo++;

            } while (!_shouldCancel && (_maxBlockReceived == null || _maxBlockReceived.Data.Length == BlockSize || GetSkippedBlocks().Any()));

            if (_shouldCancel)
                return ProcedureResult.Canceled<IIndexable<TBlock>>();

            return ProcedureResult.Success<IIndexable<TBlock>>(_receivedBlocks.ToArray().AsIndexable());
        }

        private async Task<ProcedureResult<IIndexable<TBlock>>> DownloadEntireRecord(Action<IStateInfo> stateChangeListener)
        {
            // temporary variable to hold the results returned by concurrent method calls (in loops below)
            ResultWrapper<TBlock> response = null;

            int retryCount = RETRY_COUNT;
            // we'll try this several times, in case of failiure. If we fail everytime, this
            // method must return.
            do
            {
                _futureResponse.ResetValue();

                var command = CreateCommand(0);
                ItemProduced(this, new ProducedItemEventArgs<TCommand>(command));

                response = await _futureResponse.GetValueAsync(_timeoutMs);
                Log4NetExt.Info(Log, "Response received: ", response.ToString());

                if (response.Type == ResultWrapperType.Value)
                {
                    UpdateProgress(stateChangeListener);
                }

                if (_shouldCancel || response.Type == ResultWrapperType.Value)
                    break;

            } while (retryCount-- > 0);

            if (_shouldCancel || _maxBlockReceived == null || (response.Type != ResultWrapperType.Value && response.Type != ResultWrapperType.Timeout))
            {
                return ProcedureResult.FromResultWrapper(response.Type, _receivedBlocks.ToArray().AsIndexable());
            }

            // let's wait for a short row (if the device won't tell us, we won't know if the response is finished or not!)
            if (_maxBlockReceived.Data.Length == BlockSize)
            {
                do
                {
                    _futureResponse.ResetValue();

                    response = await _futureResponse.GetValueAsync(_timeoutMs);
                    Log4NetExt.Info(Log, "Response received: ", response.ToString());

                    if (response.Type == ResultWrapperType.Value)
                    {
                        UpdateProgress(stateChangeListener);
                    }
                } while (!_shouldCancel && response.Type == ResultWrapperType.Value && _maxBlockReceived.Data.Length > 0);
            }

            if (_shouldCancel || (response.Type != ResultWrapperType.Value && response.Type != ResultWrapperType.Timeout))
            {
                return ProcedureResult.FromResultWrapper(response.Type, _receivedBlocks.ToArray().AsIndexable());
            }

            // at the end, the long download shows a list of missed messages, and after that it stops short, so we're good, but
            // the device DOES still returns blocks after 80, 160, etc. so we won't be able to detect if we're finished.
            foreach (int blockNo in GetSkippedBlocks())
            {
                int skippedRetryCount = RETRY_COUNT;
                do
                {
                    stateChangeListener(new StateInfo("Repeating request for block {0}".FormatWith(blockNo), GetProgress()));

                    _futureResponse.ResetValue();

                    var command = CreateCommand(blockNo);
                    ItemProduced(this, new ProducedItemEventArgs<TCommand>(command));

                    response = await _futureResponse.GetValueAsync(_timeoutMs);
                    Log4NetExt.Info(Log, "Response received: ", response.ToString());

                    if (response.Type == ResultWrapperType.Value)
                    {
                        UpdateProgress(stateChangeListener);
                    }
                } while (ShouldRetry(response) && skippedRetryCount-- > 0);

                if (_shouldCancel || response.Type != ResultWrapperType.Value)
                {
                    return ProcedureResult.FromResultWrapper(response.Type, _receivedBlocks.ToArray().AsIndexable());
                }
            }

            stateChangeListener(new StateInfo("Received all", 100));

            return ProcedureResult.Success<IIndexable<TBlock>>(_receivedBlocks.ToArray().AsIndexable());
        }

        private decimal GetProgress()
        {
            decimal result = 0;
            if (_expectedNumberOrBlocks > 0)
                result = ((decimal)_receivedBlocks.Count / _expectedNumberOrBlocks).LimitTo(0, 1) * 100;
            return result;
        }

        private void UpdateProgress(Action<IStateInfo> stateChangeListener)
        {
            var progressPercent = GetProgress();
            stateChangeListener(new StateInfo("{0} ({1:#,##0} kB received)".FormatWith(FSMName, (double)_receivedBlocks.Count * BlockSize / 1024), progressPercent));
        }

        private IEnumerable<int> GetSkippedBlocks()
        {
            int prevBlockNumber = 0;

            // first, check inside blocks, sometimes the device will miss one or more blocks in the middle.
            foreach (TBlock block in _receivedBlocks)
            {
                if (block.BlockNumber <= prevBlockNumber)
                    throw new InvalidOperationException("Blocks are not sorted in ascending order! WTF");
                if (block.BlockNumber > (prevBlockNumber + 1))
                    for (int i = prevBlockNumber + 1; i < block.BlockNumber; i++)
                        yield return i;
                prevBlockNumber = block.BlockNumber;
            }

            // sometimes the device will send us a short row, and not follow with anything else - but until
            // we get a shorter row, we can't be sure that it's finished so we got to retry some blocks even if the
            // last one we got was valid!
            TBlock lastBlockReceived = _receivedBlocks.LastOrDefault();
            while (lastBlockReceived != null && lastBlockReceived.Data.Length == 16384)
            {
                yield return lastBlockReceived.BlockNumber + 1;
                lastBlockReceived = _receivedBlocks.Last();
            }
        }

        /// <returns><b>True</b> if we've received the block with the given block number, otherwise <b>false</b></returns>
        private bool ReceivedBlock(int blockNo)
        {
            // Note: In 99% of cases, the blockNo will be the last received block so adding this is an optimization
            for (int i = _receivedBlocks.Count - 1; i >= 0; i--)
            {
                if (_receivedBlocks[i].BlockNumber == blockNo)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// We should retry the command when the response type is Timeout. In other cases, we'd still have to retry
        /// but we've already did as much as we could (in this method)
        /// </summary>
        private bool ShouldRetry(ResultWrapper<TBlock> response)
        {
            return response.Type == ResultWrapperType.Timeout && !_shouldCancel;
        }

        public void ConsumeItem(TBlock item)
        {
            if (!IsBlockValid(item))
            {
                Log.Warn("WARNING! Received an unexpected block {0} (different record number?) in {1}"
                    .FormatWith((item.Coalesce(i => i.ToString())), ToString()));
                if (!_devCapabilities.Comm_DLRC_ReturnsWrongRecordNumber)
                    return;
            }

            int indexToInsert = _receivedBlocks.AsIndexable()
                .BinarySearch(item, ProjectionComparer<TBlock>.Create(b => b.BlockNumber));

            if (indexToInsert < 0)
            {
                indexToInsert = ~indexToInsert; // get the index where the element should be inserted to keep blocks sorted
                _receivedBlocks.Insert(indexToInsert, item);
            }

            _lastBlockReceived = item;

            if (_maxBlockReceived == null || _maxBlockReceived.BlockNumber < _lastBlockReceived.BlockNumber)
                _maxBlockReceived = _lastBlockReceived;

            _futureResponse.SetValue(item);
        }

        public void Cancel()
        {
            _futureResponse.CancelWait();
            _shouldCancel = true;
        }

        public void Stop()
        {
            Cancel();
        }

        private readonly object _disposeLock = new object();
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;
            lock (_disposeLock)
            {
                if (_disposed)
                    return;
                _futureResponse.Dispose();
                _disposed = true;
            }
        }
    }
}
