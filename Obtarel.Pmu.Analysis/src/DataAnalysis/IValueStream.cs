/*
 * A timestamped set of nullable channel values alongside their channel definitions.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.DataAnalysis
{
    public interface IValueStream : ITimestamped
    {
        IReadOnlyList<ValueDefinition> ChannelDefinitions { get; }
        IReadOnlyList<NullableDouble> Values { get; }
    }
}
