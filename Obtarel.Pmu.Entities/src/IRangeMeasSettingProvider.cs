/*
 * Gives a setting for a PMU at a long timestamp, either by a direct call or as a function of the
 * timestamp for one PMU.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    internal interface IRangeMeasSettingProvider<T>
    {
        T GetSetting(int pmu, long timestamp);

        Func<long, T> GetProviderForPmu(int pmu);
    }
}
