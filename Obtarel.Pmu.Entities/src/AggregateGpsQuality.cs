/*
 * GPS quality of an aggregate, with three distinct values from 0 to 2. Every later name is an
 * alias, so a switch can have only three cases.
 */
namespace Obtarel.Pmu.Entities
{
    public enum AggregateGpsQuality
    {
        GpsValid = 0,
        ContainsInvalidGps = 1,
        ChildGpsExcluded = 2,

        Valid = GpsValid,
        InvalidOnlySample = ContainsInvalidGps,
        AllInvalid = ChildGpsExcluded,
        InvalidGps = ContainsInvalidGps,
        ExcludedForImportance = ChildGpsExcluded,
    }
}
