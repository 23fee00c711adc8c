/*
 * Packets come in through ConsumeItem and are sorted three ways: live, too old, or other memory
 * packets. Mode changes, missing-range requests and sent commands come in as events that the
 * constructor subscribes to, and a timer polls the pending request counts. Construction records
 * the starting online state and Start starts the timer. Stop disposes the timer and removes the
 * three handlers, so without it the monitor stays attached to the context, the packet monitor and
 * the dispatcher.
 */
using System;
using System.ComponentModel;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.PacketTracking.Consumers;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.Waveforms.Consumers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;
using Timer = Obtarel.Timers.Timer;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    /// <summary>
    /// Keeps one device's statistics and communication status: packets received live and from
    /// memory, ranges asked for again, commands sent, connects and disconnects, and every few
    /// seconds the export and waveform requests still pending.
    /// </summary>
    internal class PmuStatusMonitor : IConsumer<IRawPacket>, IWorker
    {
        /// <summary>
        /// How many recent packets the communication status keeps for the GUI.
        /// </summary>
        private const int RecentPacketCount = 50;

        private readonly IPmuContextInternal _context;
        private readonly IPmuStatisticsInternal _stats;
        private readonly ICommStatusInternal _commStatus;
        private readonly IPacketMonitor _packetMonitor;
        private readonly IExportRequestManager _exportRequests;
        private readonly IWaveformDownloader _waveforms;
        private readonly ICommandDispatcher _commandDispatcher;
        /// <summary>
        /// Created here with a five-second period, but it does not tick until Start.
        /// </summary>
        private readonly Timer _pendingRequestsTimer = new Timer(nameof(PmuStatusMonitor), TimeSpan.FromSeconds(5), ConcurrencyMode.SkipIfBusy);
        /// <summary>
        /// The last online state seen, so only transitions are counted: two CurrentMode changes
        /// that both leave IsOnline true change nothing.
        /// </summary>
        private bool _wasOnline;

        /// <summary>
        /// Starts with an empty delegate so it can be invoked without a null check.
        /// </summary>
        public event ExceptionHandler Exception = delegate { };

        public PmuStatusMonitor(IPmuContextInternal context, IPmuStatisticsInternal stats, ICommStatusInternal commStatus,
            IPacketMonitor packetMonitor, IExportRequestManager exportRequests, IWaveformDownloader waveforms,
            ICommandDispatcher commandDispatcher)
        {
            _context = context;
            _stats = stats;
            _commStatus = commStatus;
            _packetMonitor = packetMonitor;
            _exportRequests = exportRequests;
            _waveforms = waveforms;
            _commandDispatcher = commandDispatcher;

            // When the device is already online at construction, no CurrentMode change will report
            // the connect, so the time is taken here. An initial offline state is not counted as a
            // disconnect.
            _wasOnline = _context.IsOnline();
            if (_wasOnline)
                _stats.TimeLastConnected = TimeProvider.UtcNow;

            _context.PropertyChanged += Context_PropertyChanged;
            _packetMonitor.MissingRangeRequested += PacketMonitor_MissingRangeRequested;
            _commandDispatcher.CommandSent += CommandDispatcher_CommandSent;
            _pendingRequestsTimer.Elapsed += (s, e) => UpdatePendingRequests();
        }

        public void Start()
        {
            _pendingRequestsTimer.Start();
        }

        public void ConsumeItem(IRawPacket item)
        {
            var now = TimeProvider.UtcNow;
            if (item.IsRealTime())
            {
                _stats.NumberOfNewPackets++;
                _stats.TimeLastNewItemReceived = now;
                _commStatus.LastPacket = item;
                _commStatus.Packets.Enqueue(item);
                // Trims the queue back to the 50 newest packets; the 51st packet, for example,
                // removes the oldest. The loop also ends if TryDequeue fails, so it cannot spin on
                // an empty queue.
                while (_commStatus.Packets.Count > RecentPacketCount && _commStatus.Packets.TryDequeue(out _))
                {
                }
            }
            else if ((item.Status & PacketStatus.TooOld) != 0)
            {
                // Too-old packets update only this timestamp and count as neither new nor old.
                _stats.TimeLastTooOldItemReceived = now;
            }
            else
            {
                _stats.NumberOfOldPackets++;
                _stats.TimeLastOldItemReceived = now;
                _commStatus.LastOldPacket = item;
            }
        }

        public void Stop()
        {
            _pendingRequestsTimer.Dispose();
            _context.PropertyChanged -= Context_PropertyChanged;
            _packetMonitor.MissingRangeRequested -= PacketMonitor_MissingRangeRequested;
            _commandDispatcher.CommandSent -= CommandDispatcher_CommandSent;
        }

        /// <summary>
        /// Runs on timer ticks; a failure is passed to the Exception event instead of escaping into
        /// the timer.
        /// </summary>
        private void UpdatePendingRequests()
        {
            try
            {
                _stats.NumberOfPendingExportRequests = _exportRequests.GetNumberOfPendingRequests(_context.PmuId);
                _stats.NumberOfPendingWaveformRequests = _waveforms.NumberOfPendingRequests;
            }
            catch (Exception ex)
            {
                Exception(this, ex);
            }
        }

        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentMode affects the connection statistics; every other property change is
            // ignored.
            if (e.PropertyName != "CurrentMode")
                return;

            var isOnline = _context.IsOnline();
            if (isOnline == _wasOnline)
                return;
            _wasOnline = isOnline;

            if (isOnline)
            {
                _stats.TimeLastConnected = TimeProvider.UtcNow;
            }
            else
            {
                // Counted only on an online-to-offline transition, not on each change to another
                // offline mode.
                _stats.NumberOfTimesDisconnected++;
                _stats.TimeLastDisconnected = TimeProvider.UtcNow;
            }
        }

        private void PacketMonitor_MissingRangeRequested(Range<uint> range, Fps fps)
        {
            // A range starting at uint.MaxValue stops the download instead of asking for packets.
            if (range == null || range.Start == uint.MaxValue)
                return;
            // Ranges are inclusive, so Start 100 and End 104 add 5 lost packets.
            _stats.NumberOfLostPackets += range.End - range.Start + 1;
        }

        private void CommandDispatcher_CommandSent(ICommandSentNotifier sender, SentCommandInfo info)
        {
            // Keeps the last command sent for the GUI and stamps the time it was sent.
            _commStatus.LastSentCommand = info;
            _stats.TimeLastRequestSent = TimeProvider.UtcNow;
        }
    }
}
