/*
 * Bit flags for histogram calculation; combine them with bitwise OR, while Default (zero) sets
 * none.
 */
using System;

namespace Obtarel.Pmu.Analysis
{
    [Flags]
    public enum HistogramCalcOptions
    {
        Default = 0,
        ReturnCountsInsteadOfPercentages = 1,
        IgnoreValuesOutsideBins = 2,
        PlaceValuesOutsideBinsIntoLastBin = 4,
        Cumulative = 8
    }
}
