using System;

namespace Obtarel.Pmu.Entities
{
    public static class TimestampExt
    {
        /// <summary>
        /// Seconds from the time the device reports to the time the packet was received.
        /// </summary>
        public static double GetLatency(this Timestamp @this)
            => (@this.TimeReceived - @this.ReportedTicks) / (double)TimeSpan.TicksPerSecond;

        public static long GetTimeToCounterOffset(this Timestamp @this)
            => FrameRange.GetTimeToCounterOffset(@this.ReportedTicks, (uint)@this.MessageCounter);
    }
}
