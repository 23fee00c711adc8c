/*
 * Holds an aggregate's type, name and interval length in ticks.
 */
namespace Obtarel.Pmu.Analysis.Trends
{
    public class AggrInfo
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public long IntervalTicks { get; set; }
    }
}
