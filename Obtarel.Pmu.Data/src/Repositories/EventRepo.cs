/*
 * Queries Event rows through the session and hands out filtered child repositories that wrap this
 * one as their parent, so filters can be stacked. Time-range lookups work on tick values. They
 * treat an event as overlapping a range when it starts inside it, or when it has a duration and is
 * still running at the range start. Results are deferred LINQ queries that run only when
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class EventRepo : BaseRepo<Event>, IEventRepo
	{
		public EventRepo(NhSessionWrapper repo)
			: base(repo)
		{
		}
		public IEnumerable<Event> GetUnfinishedEvents()
			=> Session.Query<Event>().Where(e => e.Duration == null);


		/// <summary>
		/// Id is nullable on the entity. The ids are matched as a set, so a duplicate id still
		/// yields its event once.
		/// </summary>
		public IEnumerable<Event> FindByEventIds(IEnumerable<long> ids)
			=> Session.Query<Event>().Where(e => ids.Contains(e.Id.Value));
		/// <summary>
		/// Each GetRepoFor method passes this repo as the parent, so the child's filter is applied
		/// on top of whatever this repo returns.
		/// </summary>
		public IEventRepo GetRepoForDevices(IEnumerable<int> devices)
			=> new PerDeviceEventRepo(SessionWrapper, this, devices);
		public IEventRepo GetRepoForIds(IEnumerable<long> ids)
			=> new PerIdEventRepo(SessionWrapper, this, ids);
		public IEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices)
			=> new PerDeviceNonHiddenEventRepo(SessionWrapper, this, devices);
		public IEventRepo GetRepoForRules(IEnumerable<long> ruleIds)
			=> new FilterByRulesEventRepo(SessionWrapper, this, ruleIds);
		public IEventRepo GetRepoForEventsOlderThan(DateTime timestamp)
			=> new MinTimeEventRepo(SessionWrapper, this, timestamp);
		public IEventRepo GetRepoForEventsInRange(Range<DateTime> range)
			=> new RangeEventRepo(SessionWrapper, this, range);
		public IEventRepo GetFilteredRepo(Expression<Func<Event, bool>> whereClause)
			=> new FilterUsingLinqEventRepo(SessionWrapper, this, whereClause);


		public IEnumerable<Event> FindForTrendView(Range<long> range)
		{
			var startTicks = range.Start;
			var endTicks = range.End;
			// With a range of 100..200, an event starting at 50 with duration 60 ends at 110 and
			// is included. One starting at 50 with no duration is left out, and so is one starting
			// at 250. Hidden events and events hidden from the trend view are dropped as well.
			return Session.Query<Event>()
				.Where(e => !e.Hide && !e.HideInTrendView && (e.TimeStarted >= startTicks || e.Duration.HasValue && (e.TimeStarted + e.Duration) >= startTicks) && e.TimeStarted <= endTicks)
				.OrderBy(e => e.TimeStarted);
		}

		public IEnumerable<Event> FindByTimeRange(Range<long> range)
		{
			var startTicks = range.Start;
			var endTicks = range.End;
			return Session.Query<Event>()
				.Where(e => (e.TimeStarted >= startTicks || e.Duration.HasValue && (e.TimeStarted + e.Duration) >= startTicks) && e.TimeStarted <= endTicks)
				.OrderBy(e => e.TimeStarted);
		}
		public IQueryable<Event> GetEventsInGroup(EventGroup group)
			=> Session.Query<Event>().Where(e => e.EventGroup == group);

		public IQueryable<Event> GetEventsFromGroups(IList<EventGroup> groups)
			=> Session.Query<Event>().Where(e => groups.Contains(e.EventGroup));
	}
}
