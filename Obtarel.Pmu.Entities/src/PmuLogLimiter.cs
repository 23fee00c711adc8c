/*
 * Rate-limits PMU log output by name: each overload builds a name from the PMU id, caller tag,
 * allowance and interval seconds, and returns IsAllowedToSend of the limiter RateLimiter.Get gives
 * for that name.
 */
using System;
using Obtarel.Utilities.RateLimiting;

namespace Obtarel.Pmu.Entities
{
    public static class PmuLogLimiter
    {
        public static bool IsAllowed(int pmuId, string limiterInfo, ushort itemsAllowed, int perIntervalSec)
        {
            // E.g. pmuId 7, tag gap and 5 items per 60 s give _PMULOG7_gap_5/60s, so only calls
            // with identical arguments share a name.
            return RateLimiter.Get(string.Format("_PMULOG{0}_{1}_{2}/{3}s", pmuId, limiterInfo, itemsAllowed, perIntervalSec),
                                   itemsAllowed, perIntervalSec).IsAllowedToSend();
        }
        public static bool IsAllowed(int pmuId, string limiterInfo, ushort itemsAllowed, TimeSpan perInterval)
        {
            // The name holds whole seconds, truncated: 90.7 s appears as 90s, the same name the
            // int overload builds for 90.
            return RateLimiter.Get(string.Format("_PMULOG{0}_{1}_{2}/{3}s", pmuId, limiterInfo, itemsAllowed, (int)perInterval.TotalSeconds),
                                   itemsAllowed, perInterval).IsAllowedToSend();
        }

        public static bool IsAllowed(int? pmuId, string limiterInfo, ushort itemsAllowed, int perIntervalSec)
        {
            // A null pmuId formats as empty text, giving names like _PMULOG_gap_5/60s.
            return RateLimiter.Get(string.Format("_PMULOG{0}_{1}_{2}/{3}s", pmuId, limiterInfo, itemsAllowed, perIntervalSec),
                                   itemsAllowed, perIntervalSec).IsAllowedToSend();
        }

        public static bool IsAllowed(int? pmuId, string limiterInfo, ushort itemsAllowed, TimeSpan perInterval)
        {
            return RateLimiter.Get(string.Format("_PMULOG{0}_{1}_{2}/{3}s", pmuId, limiterInfo, itemsAllowed, (int)perInterval.TotalSeconds),
                                   itemsAllowed, perInterval).IsAllowedToSend();
        }
    }
}
