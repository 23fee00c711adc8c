/*
 * A named graph channel with its identity, display info, axes, aggregation info, a fill target and
 * its indexable points.
 */
using Obtarel.Collections;
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    public interface IChannel
    {
        string Name { get; }
        string Id { get; }
        GraphChannelInfo Info { get; }
        Axis XAxis { get; }
        Axis YAxis { get; }
        AggrInfo Aggr { get; }
        string FillTo { get; }

        IIndexable<Point> Points { get; }
    }
}
