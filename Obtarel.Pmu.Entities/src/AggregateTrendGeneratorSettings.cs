/*
 * Settings holder that wraps generator settings and adds an aggregation interval in seconds and an
 * invalid-GPS switch.
 */
using Obtarel.Pmu.Entities.RepoInterfaces;
namespace Obtarel.Pmu.Entities
{
	public class AggregateTrendGeneratorSettings
	{
		public TrendDataGeneratorSettings GeneratorSettings { get; set; }

		public int AggregateIntervalInSeconds { get; set; }

		public bool AlwaysProcessInvalidGps { get; set; }
	}
}
