/*
 * Two interfaces of identical shape, each exposing a range map of per-range request status, so the
 * two lists are distinct types with the same layout.
 */
using Obtarel.Collections;

namespace Obtarel.Pmu.Concentrator.Harmonics
{
    internal interface IMissingHarmonicsListInternal
    {
        RangeMap<HarmListCommStatus> MissingHarmonicRanges { get; }
    }

    internal interface IMissingHarmonicsLegacyListInternal
    {
        RangeMap<HarmListCommStatus> MissingHarmonicRanges { get; }
    }
}
