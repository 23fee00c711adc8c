/*
 * Produces aggregate channels over a range of long values, shaped by the given settings.
 */
namespace Obtarel.Pmu.Entities
{
    using System.Collections.Generic;

    using Obtarel.Collections;

    public interface IAggregateTrendGenerator
    {
        List<AggregateChannel> GetAggregatesForSpecificChannels(
            Range<long> timeRange,
            AggregateTrendGeneratorSettings settings);
    }
}
