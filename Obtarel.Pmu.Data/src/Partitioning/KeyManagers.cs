/*
 * Holds four shared KeyManager instances, each created once in a static initializer and pairing a
 * name, a weekly or monthly interval, and a main and an alternative database prefix. Callers reach
 * them through read-only properties instead of building their own.
 */
namespace Obtarel.Pmu.Data.Partitioning
{
    public static class KeyManagers
    {
        private static readonly KeyManager _weekly = new KeyManager("WeeklyMeas", PartitionInterval.Week, "WAMwm_P", "WAMwm_V");
        private static readonly KeyManager _monthly = new KeyManager("MonthlyMeas", PartitionInterval.Month, "ALVEDEX_P", "ALVEDEX_V");
        private static readonly KeyManager _monthlyCache = new KeyManager("MonthlyCache", PartitionInterval.Month, "WAMmc_P", "WAMmc_V");
        private static readonly KeyManager _monthlyMisc = new KeyManager("MonthlyMisc", PartitionInterval.Month, "ALVEDEX_MISC", "ALVEDEX_MISCV");

        public static KeyManager Weekly { get { return _weekly; } }
        public static KeyManager Monthly { get { return _monthly; } }
        public static KeyManager MonthlyCache { get { return _monthlyCache; } }
        public static KeyManager MonthlyMisc { get { return _monthlyMisc; } }
    }
}
