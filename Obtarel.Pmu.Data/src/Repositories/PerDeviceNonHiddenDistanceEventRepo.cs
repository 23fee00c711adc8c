/*
 * Narrows the per-device distance event view to events whose Hide flag is false, applying that
 * filter after the base class's device filter.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PerDeviceNonHiddenDistanceEventRepo : PerDeviceDistanceEventRepo
    {
        public PerDeviceNonHiddenDistanceEventRepo(NhSessionWrapper sessionWrapper, IDistanceEventRepo parent, IEnumerable<int> devs) : 
            base(sessionWrapper, parent, devs)
        {
        }

        protected override IQueryable<DistanceEvent> GetFilteredEntities() => 
            base.GetFilteredEntities().Where(e => e.Hide == false);
    }
}
