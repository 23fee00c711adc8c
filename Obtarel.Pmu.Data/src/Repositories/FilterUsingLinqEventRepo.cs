/*
 * Narrows an event repository with a caller-supplied LINQ expression. Each query takes the parent
 * repository's entities and appends this predicate, so chained instances combine their filters.
 */
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class FilterUsingLinqEventRepo : FilteredEventRepo
    {
        private readonly Expression<System.Func<Event, bool>> _evtFilter;

        public FilterUsingLinqEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, Expression<System.Func<Event, bool>> evtFilter)
          : base(sessionWrapper, parent)
        {
            _evtFilter = evtFilter;
        }

        protected override IQueryable<Event> GetFilteredEntities()
        {
            // The predicate is an Expression rather than a delegate, so this Where composes onto
            // the IQueryable and is translated by the query provider instead of running in memory.
            return GetAllParentEntities().Where(_evtFilter);
        }
    }
}
