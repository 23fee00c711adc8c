/*
 * Narrows a parent event repository to the events whose ids are in a list copied at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PerIdEventRepo : FilteredEventRepo
    {
        private readonly List<Int64> _ids;

        public IEnumerable<Int64> EventIds
        {
            get { return _ids; }
        }

        public PerIdEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, IEnumerable<Int64> ids)
            : base(sessionWrapper, parent)
        {
            _ids = ids.ToList();
        }
        protected override IQueryable<Event> GetFilteredEntities()
        {
            // No ids means no events, not the unfiltered parent.
            if (_ids.Count == 0)
            {
                return Enumerable.Empty<Event>().AsQueryable();
            }
            if (_ids.Count == 1)
            {
                long id = _ids[0];
                return GetAllParentEntities().Where(e => e.Id == id);
            }
            // Two or more ids use a list Contains on Id.Value; one id uses a direct equality test
            // on a local copy.
            return GetAllParentEntities().Where(e => _ids.Contains(e.Id.Value));
        }
    }
}
