/*
 * Event repository whose narrowing methods each return another IEventRepo, so they compose:
 * devices, non-hidden devices, rule ids, event ids, older than a DateTime, a DateTime range, or
 * any LINQ expression. Direct reads cover unfinished events and a long range, both in general and
 * for the trend view. The group reads return IQueryable events for one group or a list of groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IEventRepo : IRepo<Event>
	{
		IEnumerable<Event> GetUnfinishedEvents();
		IEnumerable<Event> FindForTrendView(Range<long> range);
		IEnumerable<Event> FindByTimeRange(Range<long> range);
		IEventRepo GetRepoForDevices(IEnumerable<int> devices);
		IEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices);
		IEventRepo GetRepoForRules(IEnumerable<long> ruleIds);
		IEventRepo GetRepoForIds(IEnumerable<long> ids);
		IEventRepo GetRepoForEventsOlderThan(DateTime timestamp);
		IEventRepo GetRepoForEventsInRange(Range<DateTime> range);
        IEventRepo GetFilteredRepo(Expression<Func<Event, bool>> whereClause);

        IQueryable<Event> GetEventsInGroup(EventGroup group);
        IQueryable<Event> GetEventsFromGroups(IList<EventGroup> group);
    }
}
