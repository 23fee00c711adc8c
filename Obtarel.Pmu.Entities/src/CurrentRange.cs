/*
 * Current range stored in a byte: Full, High and Range1 mean 0, while TenPercent, Low and Range0
 * mean 1.
 */
namespace Obtarel.Pmu.Entities
{
    public enum CurrentRange : byte
    {
        Range_100_perc = 0,
        Range_10_perc = 1,

        Full = Range_100_perc,
        TenPercent = Range_10_perc,
        High = Range_100_perc,
        Low = Range_10_perc,
        Range1 = Range_100_perc, Range0 = Range_10_perc,
    }
}
