/*
 * Immutable options for grouping events. Unset thresholds fall back to fixed tick defaults, and
 * Default is one shared instance built with every default.
 */
using System;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public class EventGroupingOpts
    {
        public static EventGroupingOpts Default => _default;

        public bool IncludeHidden { get; }

        public bool ExcludeGpsEvents { get; }

        public bool OnlyGpsEvents { get; }

        public long GpsThreshold { get; }

        public long LatencyThreshold { get; }

        private static readonly EventGroupingOpts _default = new EventGroupingOpts(
            includeHidden: false,
            excludeGps: true,
            onlyGps: false,
            gpsThreshold: null, latencyThreshold: null);

        public EventGroupingOpts(bool includeHidden = false, bool excludeGps = true, bool onlyGps = false, long? gpsThreshold = null, long? latencyThreshold = null)
        {
            IncludeHidden = includeHidden;
            ExcludeGpsEvents = excludeGps;
            OnlyGpsEvents = onlyGps;
            // Thresholds are in ticks of 100 ns each. The 5-minute default is therefore
            // 3,000,000,000, and the 30-second latency default is 300,000,000.
            GpsThreshold = gpsThreshold ?? TimeSpan.FromMinutes(5).Ticks;
            LatencyThreshold = latencyThreshold ?? TimeSpan.FromSeconds(30).Ticks;
        }
    }
}
