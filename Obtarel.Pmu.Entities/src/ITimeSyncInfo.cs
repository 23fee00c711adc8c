/*
 * Reports whether an item's timestamp is valid.
 */
namespace Obtarel.Pmu.Entities
{
	public interface ITimeSyncInfo
	{
		bool IsTimestampValid { get; }
	}
}
