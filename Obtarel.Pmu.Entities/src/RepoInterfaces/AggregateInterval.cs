/*
 * Aggregation periods: 0 is second, 1 is minute and 2 is hour; Sec01, Min01 and Hour01 are the
 * same values.
 */
namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public enum AggregateInterval
	{
		Second,
		Minute,
		Hour,
		Sec01 = Second,
		Min01 = Minute,
		Hour01 = Hour,
	}
}
