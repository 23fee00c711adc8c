/*
 * Derives a nullable value at a timestamp from other values, for a target index.
 */
using System.Numerics;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal interface IComplexGetterInfo
    {
        int TargetIndex { get; }

        NullableDouble GetValue(long timestamp, NullableDouble[] othervalues);
    }
}
