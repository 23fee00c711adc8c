/*
 * A range setting provider that also reports the one PMU id it covers.
 */
namespace Obtarel.Pmu.Entities
{
    internal interface ISinglePmuRangeSettingProvider<T> : IRangeMeasSettingProvider<T>
    {
        int PmuId { get; }
    }
}
