using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis
{
    /// <summary>
    /// One value of a channel with the timestamp it was measured at.
    /// </summary>
    public struct TimestampedValue : ITimestamped
    {
        public long Timestamp { get; }

        public double Value { get; }

        public TimestampedValue(long timestamp, double value)
        {
            Timestamp = timestamp;
            Value = value;
        }
    }
}
