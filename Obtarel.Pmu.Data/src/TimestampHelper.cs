namespace Obtarel.Pmu.Data
{
    /// <summary>
    /// Units per second: nanoseconds, microseconds and milliseconds.
    /// </summary>
    public static class TimestampHelper
    {
        public const long Frequency_ns = 1000000000L;
        public const long Frequency_us = 1000000L;
        public const long Frequency_ms = 1000L;
    }
}
