/*
 * Overrides the filtering hook so the base repository sees only events that are non-external, or
 * external with an Internal trigger criterion.
 */
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class InternalOnlyDistanceEventRepo : FilteredDistanceEventRepo
    {
        public InternalOnlyDistanceEventRepo(NhSessionWrapper sessionWrapper, IDistanceEventRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        protected override IQueryable<DistanceEvent> GetFilteredEntities()
        {
            // Where on IQueryable is deferred, so this predicate joins any later query operators
            // and runs only on enumeration.
            return GetAllParentEntities().Where(e => !e.IsExternal || e.Criteria == TriggerCriteria.Internal);
        }
    }
}
