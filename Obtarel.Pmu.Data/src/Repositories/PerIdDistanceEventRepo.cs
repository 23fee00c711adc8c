/*
 * Distance event view over a parent repository, restricted to a fixed list of event ids copied at
 * construction.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PerIdDistanceEventRepo : FilteredDistanceEventRepo
    {
        private readonly List<long> _ids;

        public IEnumerable<long> EventIds => _ids;

        public PerIdDistanceEventRepo(NhSessionWrapper sessionWrapper, IDistanceEventRepo parent, IEnumerable<long> ids) : 
            base(sessionWrapper, parent)
        {
            _ids = ids.ToList();
        }

        protected override IQueryable<DistanceEvent> GetFilteredEntities()
        {
            // An empty id list yields no events, not all of them. One id is matched by equality,
            // and several ids are matched through Contains.
            if(_ids.Count == 0)
            {
                return Enumerable.Empty<DistanceEvent>().AsQueryable();
            }

            if(_ids.Count == 1)
            {
                var id = _ids[0];
                return GetAllParentEntities().Where(e => e.Id == id);
            }

            return GetAllParentEntities().Where(e => _ids.Contains(e.Id));
        }
    }
}
