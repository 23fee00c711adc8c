/*
 * Maps estimation settings to ids: a lookup with a nullable result, a lookup-or-create, and a
 * lookup by id.
 */
namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IEstimationSettId
	{
		long? GetId(EstimationSettings settings);
		long GetOrCreateId(EstimationSettings settings);
		EstimationSettings FindById(long id);
	}
}
