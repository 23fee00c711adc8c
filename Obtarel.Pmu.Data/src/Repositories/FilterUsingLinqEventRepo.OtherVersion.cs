/*
 * Narrows the parent repository's events with an expression supplied by the caller, which the
 * parent's query provider must be able to translate. The filter is applied on each call.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class FilterUsingLinqEventRepo : FilteredEventRepo
	{
		private readonly Expression<Func<Event, bool>> _whereClause;
		protected override IQueryable<Event> GetFilteredEntities()
			=> GetAllParentEntities().Where(_whereClause);
		public FilterUsingLinqEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, Expression<Func<Event, bool>> whereClause)
			: base(sessionWrapper, parent)
		{
			_whereClause = whereClause;
		}
	}
}
