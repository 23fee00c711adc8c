/*
 * Downloads recorded waveform blocks from one device, one message counter at a time.
 * AddWaveformRequests records each request through the repository and puts the blocks still
 * missing, as ranges, into the shared state keyed by counter. Real-time packets act as the clock:
 * when no request is active, or the last one is older than the resend time, RequestNextBlocks asks
 * for a range. Arriving blocks are stored and cleared from the state, and the next range is asked
 * for once the last requested block arrives. _lock guards the active flag, the requested end and
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.Waveforms.Commands;
using Obtarel.Pmu.Concentrator.Waveforms.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.Waveforms.Consumers
{
    /// <summary>
    /// Downloads the waveforms a device recorded. Each request is kept as a WaveformRequest row and
    /// as the blocks still missing per message counter (the state the console shows). With live
    /// packets flowing, the first missing block range is asked for, and asked for again when no
    /// block came within the resend time; the next range once the last block asked for came. A
    /// block that arrives is stored with its samples and marked received; an error block ends the
    /// request at the last valid block, or ends it.
    /// </summary>
    internal class WaveformDownloader : IWaveformDownloader, IConsumer<RawWaveformBlock>, IConsumer<IRawPacket>,
        IConsumer<WaveformRangeRequestUserCommand>, IWorker
    {
        private readonly PmuLog Log;
        private readonly IPmuContextInternal _context;
        private readonly IRepoFactory _repoFactory;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly IWaveformDownloaderState _state;
        private readonly WaveformNativeDumper _nativeDumper;
        /// <summary>
        /// Both sending a request and receiving a block reset this, so it measures time since the
        /// latest of the two.
        /// </summary>
        private readonly ElapsedTimer _sinceLastRequest = ElapsedTimer.Create(false);
        private readonly object _lock = new object();
        /// <summary>
        /// True from sending a range request until its last block arrives, a failed block arrives,
        /// or nothing is left to ask for.
        /// </summary>
        private bool _requestActive;
        /// <summary>
        /// End block of the range last asked for, capped at 65535.
        /// </summary>
        private uint _requestedUpTo;

        public event ExceptionHandler Exception = delegate { };

        public WaveformDownloader(IPmuContextInternal context, IRepoFactory repoFactory, ICommandDispatcher commandDispatcher,
            IWaveformDownloaderState state)
        {
            _context = context;
            _repoFactory = repoFactory;
            _commandDispatcher = commandDispatcher;
            _state = state;
            _nativeDumper = new WaveformNativeDumper(context.PmuId);
            Log = new PmuLog(context.PmuId, log4net.LogManager.GetLogger(typeof(WaveformDownloader)));
        }

        /// <summary>
        /// Counts counters with blocks still missing, not blocks: two counters with 50 missing
        /// blocks each give 2.
        /// </summary>
        public int NumberOfPendingRequests => _state.MissingBlocksByCounter.Count;

        public void Start()
        {
        }

        public void AddWaveformRequests(IEnumerable<WaveformRangeRequestUserCommand> items)
        {
            using (var session = _repoFactory.OpenSession())
            {
                var repo = session.GetRepo<IWaveformRequestRepo>();
                foreach (var item in items)
                {
                    var blocks = Range.Create((uint)item.FromBlock, (uint)item.ToBlock);
                    var request = repo.GetOrCreateRequest(_context.PmuId, item.MessageCounter, item.Timestamp, blocks, item.RequestedChannels);
                    var missing = new RangeMap<WaveformRequestInfo>();
                    // only the blocks not yet stored are asked for
                    foreach (var range in request.EnumerateMissingBlockRanges(blocks))
                        missing.ChangeStatus(range, new WaveformRequestInfo(item.MessageCounter, item.RequestedChannels));
                    // When every block is already stored, no entry is made; otherwise any earlier
                    // entry for the counter is replaced by the new missing ranges.
                    if (missing.ContainsItems)
                        _state.MissingBlocksByCounter[item.MessageCounter] = missing;
                    if (item.DumpNativeData)
                        _nativeDumper.StartRequest(item.MessageCounter);
                    Log.Info("Waveform request added: counter ", item.MessageCounter, ", blocks ", blocks);
                }
            }
        }

        public void ConsumeItem(WaveformRangeRequestUserCommand item)
        {
            AddWaveformRequests(new[] { item });
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Only real-time packets drive requests from here, as a periodic tick.
            if (!item.IsRealTime())
                return;
            lock (_lock)
            {
                var resendAfter = _context.GetTimeoutSettings().TimeBeforeResendingWaveformRequestInSec;
                // Example: with a resend time of 60 s, a request sent 30 s ago is left alone,
                // while at 61 s the same first missing range is asked for again.
                if (_requestActive && _sinceLastRequest.SecondsElapsed64 < resendAfter)
                    return;
                RequestNextBlocks();
            }
        }

        public void ConsumeItem(RawWaveformBlock item)
        {
            // Every block reaches the native dumper first, even one for an unknown request or one
            // that later fails to store.
            _nativeDumper.ConsumeItem(item);
            var finished = false;
            try
            {
                using (var session = _repoFactory.OpenSession())
                {
                    var repo = session.GetRepo<IWaveformRequestRepo>();
                    var request = repo.FindRequest(_context.PmuId, item.MessageCounter);
                    if (request == null)
                    {
                        Log.Warn("Waveform block for an unknown request: " + item);
                        // This returns from the whole method, so for an unknown counter the state,
                        // the timer and the next request are left as they were.
                        return;
                    }

                    if (item.BlockDownloadFailed)
                    {
                        Log.Warn("Waveform block failed: " + item);
                        request.ErrorCode = item.DownloadError;
                        // A last valid block below 128 is kept as a byte and the request stays
                        // open; any other value, or none, ends the request.
                        if (item.LastValidBlockNumber.HasValue && item.LastValidBlockNumber.Value < 128)
                            request.LastValidBlockNumber = (byte)item.LastValidBlockNumber.Value;
                        else
                            request.Finished = true;
                    }
                    else
                    {
                        foreach (var sample in item.Samples)
                            sample.DeviceId = _context.PmuId;
                        session.GetRepo<ISampleRepo>().SaveMultiple(item.Samples);
                        // Channel flags are OR-ed in, so ReceivedChannels accumulates over all
                        // blocks.
                        request.ReceivedChannels |= (short)item.SelectedChannelFlags;
                        request.SetBlockReceived(item.BlockNumber);
                    }
                    if (!request.Finished && !request.EnumerateMissingBlocks().Any())
                        request.Finished = true;
                    repo.Update(request);
                    finished = request.Finished;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while storing a waveform block: ", ex);
                // The error is reported but not rethrown; finished stays false and the state is
                // still updated below.
                Exception(this, ex);
            }

            // a block that could not be stored is not asked for again either
            if (_state.MissingBlocksByCounter.TryGetValue(item.MessageCounter, out var missing))
            {
                // Example: last valid block 40 clears 41 up to uint.MaxValue, so nothing past 40
                // is asked for again.
                if (item.BlockDownloadFailed && item.LastValidBlockNumber.HasValue)
                    missing.ClearPartial(new Range<uint>((uint)item.LastValidBlockNumber.Value + 1, uint.MaxValue));
                // The block's own number is cleared too, whether it failed or not.
                missing.ClearPartial(new Range<uint>(item.BlockNumber, item.BlockNumber));
            }
            // missing is null when the state had no entry for this counter; the dump is then
            // closed all the same.
            if (finished || missing == null || !missing.ContainsItems)
            {
                _state.MissingBlocksByCounter.Remove(item.MessageCounter);
                _nativeDumper.FinishRequest(item.MessageCounter);
                Log.Info("Waveform download finished: counter ", item.MessageCounter);
            }

            // the next range is asked for once the device has sent the last block asked for
            lock (_lock)
            {
                _sinceLastRequest.Reset();
                // Only the block number is compared, not the counter: with blocks 0 to 15 asked
                // for, block 7 waits and block 15 triggers the next request.
                if (!item.BlockDownloadFailed && item.BlockNumber < _requestedUpTo)
                    return;
                _requestActive = false;
                RequestNextBlocks();
            }
        }

        public void Stop()
        {
            _nativeDumper.Stop();
        }

        /// <summary>
        /// Asks for the first missing block range of the oldest counter still pending.
        /// </summary>
        private void RequestNextBlocks()
        {
            // Lowest counter first, taking each map's first range. Example: counter 500 missing
            // 10–20 and 30–35 and counter 700 missing 0–5 gives counter 500, blocks 10–20.
            var next = _state.MissingBlocksByCounter.OrderBy(p => p.Key)
                .Select(p => p.Value.FirstOrDefault(r => true))
                .FirstOrDefault(r => r != null);
            if (next == null)
            {
                _requestActive = false;
                return;
            }

            var info = next.Status;
            // The end is capped at 65535 so the ushort cast in the command stays in range; the
            // start is cast without a cap.
            _requestedUpTo = Math.Min(next.Range.End, ushort.MaxValue);
            _commandDispatcher.SendRequest(new WaveformBlockRequestCommand(info.MessageCounter, (ushort)next.Range.Start,
                (ushort)_requestedUpTo, info.ChannelFlags));
            _requestActive = true;
            _sinceLastRequest.Reset();
        }
    }
}
