namespace Obtarel.Pmu.Entities
{
    public static class GpsStatusExt
    {
        /// <summary>
        /// All three time-sync bits set: cable, internal and valid external pulse.
        /// </summary>
        public static bool IsReliable(this GpsStatus status) => (status & GpsStatus.ReliableTimeSync) == GpsStatus.ReliableTimeSync;
    }
}
