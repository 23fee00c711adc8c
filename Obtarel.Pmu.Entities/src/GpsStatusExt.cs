namespace Obtarel.Pmu.Entities
{
    public static class GpsStatusExt
    {
        /// <summary>
        /// All three time-sync bits set: cable, internal and valid external pulse.
        /// </summary>
        public static bool IsReliable(this GpsStatus status) => (status & GpsStatus.ReliableTimeSync) == GpsStatus.ReliableTimeSync;

        /// <summary>
        /// A live timestamp found in the future, too far in the past or on a dummy frame.
        /// </summary>
        public static bool IsInvalidRealTime(this GpsStatus status) => (status & (GpsStatus.InvalidFutureTime | GpsStatus.InvalidPastTime | GpsStatus.InvalidDummyFrame)) != 0;
    }
}
