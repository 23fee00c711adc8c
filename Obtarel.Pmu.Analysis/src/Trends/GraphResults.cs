/*
 * Plain data holder whose public fields carry no logic, checks or defaults.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class GraphResults
    {
        public float PercentFromCache;
        public List<IChannel> Aux;
        public List<Graph> Graphs;
    }
}
