/*
 * Wraps a low-priority MissingRangesTracker and, on a timer, refills it with packet map ranges
 * whose fps is below the current default fps, so those packets get requested again. Every call
 * delegated to the inner tracker and the timer's refill take the same lock, so callers see the old
 * range list or the rebuilt one, never a half-filled list. Stop disposes the timer and then
 * empties the tracker.
 */
using System;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.PacketTracking;
using log4net;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Threading;
using Obtarel.Timers;
using Timer = Obtarel.Timers.Timer;

namespace Obtarel.Pmu.Concentrator.Streaming.Query
{
    using UserRequests;

    /// <summary>
    /// Periodically performs test of collected <see cref="IPacket"/>s, by means of performing a 
    /// low-resolution test to determine if <see cref="IPacket"/>'s <see cref="Fps"/> is lower than some 
    /// predetermined value, and if so it requests the particular <see cref="IPacket"/> once again.  
    /// </summary>
    class LowResPacketTracker : IMissingRangesTracker, IDisposable, IStoppable
    {
        private readonly PmuLog Log;
        /// <summary>
        /// Inner tracker created with RequestPriority.Low; every IMissingRangesTracker call on this
        /// class goes through it.
        /// </summary>
        private readonly IMissingRangesTracker _missingRangesTracker;
        private readonly IPacketInfoMap _map;
        private readonly Timer _timer;
        private readonly ICurrentSpeedState _speedSettings;
        private readonly INetworkState _networkState;

        /// <summary>
        /// Guards every access to _missingRangesTracker, including the clear-and-refill in
        /// FindMapRangesWithLowFps.
        /// </summary>
        private readonly object _lock = new object();

        public LowResPacketTracker(int pmuId, ISdMemoryStatusInternal memoryStatus, IMissingRangesSource missingRangesSource, 
            IPacketInfoMap map, ICurrentSpeedState speedSettings, INetworkState networkState)
        {
            Log = new PmuLog(pmuId, LogManager.GetLogger(typeof (LowResPacketTracker)));
            _missingRangesTracker = MissingRangesTracker.Create(pmuId, RequestPriority.Low, memoryStatus, missingRangesSource);
            _map = map;
            _speedSettings = speedSettings;
            this._networkState = networkState;

            var min = SettingsHelper<Settings>.Current.Misc.MinutesBetweenLowResPacketChecks;
            // The interval is min × 60,000 ms, so a setting of 2 fires every 120 s.
            _timer = new Timer("LowResPacketTracker", min * 60 * 1000.0, ConcurrencyMode.Synchronized);
            _timer.Elapsed += _timer_Elapsed;
            // The timer is always created but started only when AutoRequestLowResPacketsRegularly
            // is set; otherwise no automatic search runs.
            if (SettingsHelper<Settings>.Current.Misc.AutoRequestLowResPacketsRegularly)
            {
                _timer.Start();
            }
        }
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            FindMapRangesWithLowFps();
        }

        private void FindMapRangesWithLowFps()
        {
            // Searches are skipped while connection quality is below 60 percent.
            if (_networkState.ConnectionQualityPercent < 60)
                return;

            // The threshold is the current default fps, so ranges recorded at a lower rate count
            // as low resolution.
            var lowFps = _speedSettings.DefaultFps;
            Log.Info("Searching for ranges with fps lower than ", lowFps.ToString(), "...");

            var lowResRangeSearcher = new LowResPacketSearcher(lowFps);
            // The search runs outside the lock on an image of the packet map ranges.
            var lowFpsRanges = lowResRangeSearcher.GetLowResRanges(
                _map.PacketMapView.GetRangesImage());

            lock (_lock)
            {
                // The tracker is cleared and refilled on each run, so ranges from the previous
                // search, or added through AddMissingRange in between, are replaced by this
                // result.
                _missingRangesTracker.RemoveAllMissingRanges();
                foreach (var item in lowFpsRanges)
                {
                    _missingRangesTracker.AddMissingRange(item.Range, item.Status);
                }

                Log.Info("Found ", _missingRangesTracker.NumberOfMissingPackets, " packets in total");
            }

            Log.Debug("Ranges: ", Environment.NewLine, lowFpsRanges.StringJoin(", "));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches the handler before disposing the timer, so the timer no longer drives
        /// FindMapRangesWithLowFps.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Elapsed -= _timer_Elapsed;
                _timer.Dispose();
                GC.SuppressFinalize(this);
            }
        }

        #region Delegate methods
        public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
        {
            lock (_lock)
            {
                _missingRangesTracker.AddMissingRange(range, info);
            }
        }

        public void RemoveMissingRange(Range<uint> range, Fps fps)
        {
            lock (_lock)
            {
                _missingRangesTracker.RemoveMissingRange(range, fps);
            }
        }

        public void RemoveAllMissingRanges()
        {
            lock (_lock)
            {
                _missingRangesTracker.RemoveAllMissingRanges();
            }
        }

        public bool ContainsMissingItems
        {
            get
            {
                lock (_lock)
                {
                    return _missingRangesTracker.ContainsMissingItems;
                }
            }
        }

        public bool IsMemoryStatusKnown
        {
            get
            {
                lock (_lock)
                {
                    return _missingRangesTracker.IsMemoryStatusKnown;
                }
            }
        }

        public long NumberOfMissingPackets
        {
            get
            {
                lock (_lock)
                {
                    return _missingRangesTracker.NumberOfMissingPackets;
                }
            }
        }

        public RequestPriority Priority
        {
            get
            {
                // Reports the priority given to the inner tracker.
                lock (_lock)
                {
                    return _missingRangesTracker.Priority;
                }
            }
        }

        public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
        {
            lock (_lock)
            {
                return _missingRangesTracker.GetNextMissingRange();
            }
        }
        #endregion

        /// <summary>
        /// Shuts the tracker and releases its resources.
        /// </summary>
        public void Stop()
        {
            // Disposing the timer first stops new timer-driven searches before the ranges are
            // cleared.
            Dispose();
            RemoveAllMissingRanges();
        }
    }
}
