using System.Collections.Generic;
using Obtarel.Pmu.Analysis.MeasInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class GraphResults
    {
        public float PercentFromCache;
        public List<IChannel> Aux;
        public List<Graph> Graphs;
    }
}
