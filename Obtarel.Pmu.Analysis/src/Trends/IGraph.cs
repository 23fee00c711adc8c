/*
 * A named graph with axis ranges and axis names, a hidden flag, and the channels it plots.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    public interface IGraph
    {
        string Name { get; }
        Range<double> XAxisRange { get; }
        Range<double> YAxisRange { get; }
        IEnumerable<IChannel> Channels { get; }
        bool Hidden { get; }

        string XAxisName { get; }
        string YAxisName { get; }
    }
}
