/*
 * Estimates a PMU's connection quality and adapts how many frames to request. ConsumeItem records
 * the message counter of each valid packet. Once the quality timer shows ten seconds, it runs
 * CalculateConnectionQuality. That method counts missing counters within a recent window of the
 * packet map's ranges and turns the count into a raw quality. It smooths the raw quality through a
 * filter and blends in the dropped-packet count. The results go into the shared network state. The
 * timer, the previous raw quality, the last counter and the filter all persist between calls.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Diagnostics;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;


namespace Obtarel.Pmu.Concentrator.PmuState
{
    internal class NetworkStateAssessor : IConsumer<IRawPacket>
    {

        private readonly PmuLog Log;
        private readonly IProfiler Profile;
        private readonly IPmuContext _pmuContext;
        private readonly INetworkStateInternal _networkState;
        private readonly IPacketInfoMapInternal _packetMap;
        private readonly ISdMemoryStatus _sdMemoryStatus;
        private readonly DroppedPacketTracker _droppedPackets;
        /// <summary>
        /// Measures the time since the last quality calculation. It is reset on each calculation,
        /// and the elapsed seconds also serve as the filter step.
        /// </summary>
        private readonly ElapsedTimer _lastQualityCheck = ElapsedTimer.Create(false);



        /// <summary>
        /// Holds the previous unfiltered quality, used only to tell whether quality is rising or
        /// falling.
        /// </summary>
        private double _previousQuality = 100;
        /// <summary>
        /// A value of -1 means no valid packet has been seen yet. The calculation is skipped while
        /// this is zero or less.
        /// </summary>
        private long _lastCounter = -1;
        private readonly PT1Filter _qualityFilter;

        public NetworkStateAssessor(IPmuContext pmuContext, INetworkStateInternal networkState, IPacketInfoMapInternal packetMap, ISdMemoryStatus sdMemoryStatus, DroppedPacketTracker droppedPackets)
        {
            Log = pmuContext.CreateLogger(LogManager.GetLogger(typeof(NetworkStateAssessor)));
            Profile = Profiler.GetProfiler(typeof(NetworkStateAssessor));
            // The filter starts at 100 percent with the configured time constant.
            _qualityFilter = new PT1Filter(SettingsHelper<Settings>.Current.CommMonitor.ConnectionQualityFilterTimeConstant, 100);
            _pmuContext = pmuContext;
            _sdMemoryStatus = sdMemoryStatus;
            _networkState = networkState;
            _packetMap = packetMap;
            _droppedPackets = droppedPackets;
        }

        /// <summary>
        /// Orders ranges by ascending start, then by ascending end, so the gap scan walks counters
        /// in order.
        /// </summary>
        private int SortByStartThenByEnd(IStatusRange<PacketInfo> a, IStatusRange<PacketInfo> b)
        {
            if (a.Range.Start < b.Range.Start)
                return -1;
            if (a.Range.Start > b.Range.Start)
                return 1;
            if (a.Range.End < b.Range.End)
                return -1;
            if (a.Range.End > b.Range.End)
                return 1;
            return 0;
        }

        private void CalculateConnectionQuality()
        {
            if(!_sdMemoryStatus.SdMemoryInfo.IsOldestPacketKnown())
                return;

            if (_lastCounter <= 0)
                return;

            using (Profile.Step("CalculateConnectionQuality"))
            {
                // The elapsed time is read before the reset, so it covers the whole interval since
                // the previous check.
                var delay = _lastQualityCheck.SecondsElapsed;
                _lastQualityCheck.Reset();

                var s = SettingsHelper<Settings>.Current.CommMonitor;

                // The window runs from counter 1 to the last counter, trimmed to the most recent
                // maxTimeToConsider counters. For example, a last counter of 5000 with 600 to
                // consider gives a first counter of 4400.
                long firstCounter = 1;
                uint maxTimeToConsider = SettingsHelper<Settings>.Current.CommMonitor.TimeToConsiderForConnectionQualityInSec;
                if (_lastCounter - firstCounter > maxTimeToConsider)
                    firstCounter = (uint)(_lastCounter - maxTimeToConsider);

                // Only ranges ending at or after the window start are kept. A range that straddles
                // the start is clipped in the loop.
                var relevantRanges = _packetMap.PacketMapView.GetRangesImage()
                    .Where(r => (long)r.Range.End >= firstCounter)
                    .ToList();
                
                relevantRanges.Sort(SortByStartThenByEnd);

                long gapCount = 0;
                long lastEnd = firstCounter;
                foreach (var range in relevantRanges)
                {
                    var start = (long)range.Range.Start;
                    var end = range.Range.End;
                    if (start < firstCounter) start = firstCounter;

                    // Counters lying between two ranges count as gaps. After the first range,
                    // lastEnd holds the previous end plus one. For example, with a window from
                    // 4400, [4400..4499] Received gives lastEnd 4500. Then [4510..4599] adds 4510
                    // - 4500 = 10.
                    if (start > lastEnd + 1)
                        gapCount += start - lastEnd;

                    lastEnd = (long)end + 1;
                    // Ranges of a single counter are never counted as missing.
                    if (!(lastEnd - start > 1))
                        continue;
                    // Only ranges whose status, among these three flags, is Missing alone add
                    // their length. In the example, if [4510..4599] is Missing, it adds 90, for a
                    // gap count of 100.
                    if ((range.Status.Status & (PacketStatus.Missing | PacketStatus.Received | PacketStatus.Unavailable)) != PacketStatus.Missing)
                        continue;
                    gapCount += lastEnd - start;
                }

                // The gap count is divided by the window length and by 10, then clamped to 0..1.
                // For example, 100 / 600 / 10 ≈ 0.0167, whose square root ≈ 0.129, giving a raw
                // quality ≈ 87.1.
                var normalizedGapCount = (gapCount / (double)s.TimeToConsiderForConnectionQualityInSec / 10d).LimitTo(0, 1);
                var rawQuality = 100 * (1 - Math.Sqrt(normalizedGapCount));

                var increasing = rawQuality > _previousQuality;
                var decreasing = rawQuality < _previousQuality;
                // The unfiltered value is stored here, before filtering, so the next comparison is
                // raw against raw.
                _previousQuality = rawQuality;

                // A falling quality is fed with a step of twenty filter time constants instead of
                // the elapsed time, so decreases are weighted far more than rises.
                rawQuality = _qualityFilter.Process(rawQuality, decreasing ? _qualityFilter.Tau*20 : delay);
                // If the filter yields NaN or infinity, the raw quality is used instead.
                if (rawQuality.IsNaNOrInfinite())
                    rawQuality = _previousQuality;

                if (Log.IsDebugEnabled)
                    Log.Debug("gapCount: ", gapCount.ToString(), ", relative: ", normalizedGapCount.ToString("0.00"), ", quality: ", _previousQuality.ToString("0.00"),", filt. quality: ", rawQuality.ToString("0.00"));
                
                var pkts = _networkState.MaxNumberOfFramesToRequest;
                // Evaluated as (rising and above 95) or above 99.9. The frame count grows by 20%
                // in that case or shrinks by 25% when falling. For example, 100 becomes 120 or 75
                // before clamping.
                if (increasing && rawQuality > 95 || rawQuality > 99.9)
                    pkts *= 1.2;
                else if (decreasing)
                    pkts *= 0.75;

                
                // The missing-packet count is clamped to the window length and divided by it. For
                // example, 60 of 600 gives 0.1, and 100 × (1 − √0.1) ≈ 68.4.
                var droppedFrames = ((double)_droppedPackets.NumberOfMissingPackets).LimitTo(0, (double)s.TimeToConsiderForConnectionQualityInSec) / s.TimeToConsiderForConnectionQualityInSec;
                var qualityImpactDroppedFrames = 100 * (1 - Math.Sqrt(droppedFrames));
                
                _networkState.TotalDropCount = (int)_droppedPackets.NumberOfMissingPackets;
                // The filtered gap quality is weighted three to one against the dropped-frame
                // quality. For example, (3 × 87.1 + 68.4) / 4 ≈ 82.4.
                _networkState.ConnectionQualityPercent = (((3 * rawQuality) + qualityImpactDroppedFrames) / 4).LimitTo(0, 100);
                    // weigh in the server drop count in a bit
                _networkState.MaxNumberOfFramesToRequest = pkts.LimitTo(s.MinNumberOfFramesToRequest, s.MaxNumberOfFramesToRequest);

                if(Log.IsDebugEnabled)
                    Log.Debug("Checked frames from ", firstCounter.ToString(), " to ", _lastCounter.ToString(), ", ", gapCount.ToString(), " gap count, ", _droppedPackets.NumberOfMissingPackets.ToString(), " packets still missing,  state: ", _networkState.ToString());
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            if (!item.Status.HasFlag(MessageStatus.Valid))
                return;
            // The counter is recorded for every valid packet, even when the calculation is skipped
            // below.
            _lastCounter = item.Timestamp.MessageCounter;

            if (_lastQualityCheck.SecondsElapsed < 10)
                return;

            CalculateConnectionQuality();
        }

        public void Stop()
        {
            //nothing to do here
        }
    }

 
}
