/*
 * Processes a value stream, declaring which channel definitions it consumes and which it produces.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.DataAnalysis
{
    public interface IValueGetter
    {
        IReadOnlyList<ValueDefinition> InputChannels { get; }
        IReadOnlyList<ValueDefinition> OutputChannels { get; } 
        IValueStream Process(IValueStream input);
    }
}
