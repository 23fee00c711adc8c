/*
 * Picks which aggregate a trend interval uses: average, minimum or maximum.
 */
namespace Obtarel.Pmu.Analysis.Trends
{
    public enum IntervalType
    {
        Avg = 0,
        Min = 1,
        Max = 2
    }
}
