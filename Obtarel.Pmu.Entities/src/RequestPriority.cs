/*
 * Priorities run from Lowest 0 to Highest 4. Live is 2, AutomaticDataRequest is 1, and UserRequest
 * and ManualDataRequest are 3.
 */
namespace Obtarel.Pmu.Entities
{
	public enum RequestPriority
	{
		Lowest = 0,
		Low = 1,
		Normal = 2,
		High = 3,
		Highest = 4,
		UserRequest = High,
		LowestPriority = Lowest,
		LowPriority = Low,
		HighestPriority = Highest,
		Live = Normal,
		AutomaticDataRequest = Low,
		ManualDataRequest = UserRequest,
	}
}
