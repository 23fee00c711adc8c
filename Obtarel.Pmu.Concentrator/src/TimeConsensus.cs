/*
 * Keeps the latest frame delay reported per PMU and judges from them whether the server clock
 * agrees with the PMUs. Readers take the current dictionary reference as a snapshot; adding a PMU
 * swaps in an enlarged copy, so a published dictionary is not modified, while existing entries are
 * updated in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator
{
    public class TimeConsensus
    {
        private static readonly TimeConsensus _instance = new TimeConsensus();
        public static TimeConsensus Instance { get { return _instance; } }

        private readonly object _updateLock = new object();

        /// <summary>
        /// Replaced rather than edited when a PMU is added; volatile so readers get the newest
        /// reference.
        /// </summary>
        private volatile Dictionary<int, TimeStatus> _statusByPmu = new Dictionary<int, TimeStatus>();


        private class TimeStatus
        {
            public int FrameDelaySec { get; private set; }
            public readonly ElapsedTimer LastUpdateTime = ElapsedTimer.Create(false);
            public TimeStatus()
            {
            }
            public TimeStatus(int frameDelaySec) : this()
            {
                Update(frameDelaySec);
            }
            public void Update(int frameDelaySec)
            {
                this.LastUpdateTime.Reset();
                this.FrameDelaySec = frameDelaySec;
            }
        }
        private TimeConsensus()
        {
        }

        public bool IsServerTimeCertainlyValid()
        {
            var statuses = _statusByPmu;
            // Requires at least three PMUs, whereas IsServerTimeValid treats fewer than three as
            // valid.
            if (statuses.Count < 3)
                return false;
            return IsServerTimeValid(statuses);
        }
        /// <summary>
        /// Counts PMUs updated in the last 24 hours and those among them with a delay strictly
        /// between -30 and 900 seconds; valid when at least 60 percent qualify, e.g. 3 of 5 gives 3
        /// &gt;= 3.0. With no recent PMUs both counts are 0, giving true.
        /// </summary>
        private bool IsServerTimeValid(Dictionary<int, TimeStatus> status)
        {
            if (status.Count < 3)
                return true;

            int n = 0, m = 0;
            foreach (var elapsedPair in status)
            {
                if (elapsedPair.Value.LastUpdateTime.HoursElapsed() > 24)
                    continue;

                int frameDelay = elapsedPair.Value.FrameDelaySec;
                if (frameDelay > -30 && frameDelay < 900)
                    m++;

                n++;
            }
            return m >= 0.6 * n;
        }
        public double MedianFrameLatency()
        {
            var status = _statusByPmu;
            if (!IsServerTimeValid(status))
                return 0.5;

            return status.Select(kvp => kvp.Value.FrameDelaySec).Median();
        }

        public void Update(int pmuId, Timestamp timestamp)
        {
            var status = _statusByPmu;
            TimeStatus tStat;
            if (!status.TryGetValue(pmuId, out tStat))
            {
                tStat = new TimeStatus();
                do
                {
                    status = _statusByPmu;
                    Thread.MemoryBarrier();

                    var clone = status.Clone();
                    clone[pmuId] = tStat;

                    // If another thread swapped the dictionary after the read, the loop copies the
                    // newer one again so its entries are kept.
                    lock (_updateLock)
                    {
                        if (!ReferenceEquals(status, _statusByPmu))
                            continue;
                        _statusByPmu = clone;
                        break;
                    }
                } while (true);
            }
            // The latency is clamped to the int range before rounding and the cast; the entry's
            // timer restarts.
            tStat.Update((int)Math.Round(timestamp.GetLatency().LimitTo(-int.MaxValue, int.MaxValue)));
        }
    }
}
