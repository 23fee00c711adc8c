/*
 * A simple value getter that also reports its last timestamped value and target index.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal interface IGetterInfo : ISimpleValueGetter
    {
        TimestampedValue LastValue { get; }

        int TargetIndex { get; }
    }
}
