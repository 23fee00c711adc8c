/*
 * Supplies the event queries shared by every repository that narrows another event repository.
 * Each query starts from GetFilteredEntities, which the concrete subclass supplies, so every
 * result is already limited by that subclass's filter. The GetRepoFor... methods pass this
 * instance as the parent of a new filtered repository, so calls can be chained and each step
 * narrows the one before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    //This class defines the base implementation for all the repos that add filter methods to an existing repo for Events
    internal abstract class FilteredEventRepo : FilteredRepo<Event>, IEventRepo
    {
        public FilteredEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        public IEnumerable<Event> GetUnfinishedEvents()
        {
            // An event with no Duration has not yet been recorded as finished.
            return GetFilteredEntities().Where(e => e.Duration == null);
        }

        public IEnumerable<Event> FindByEventIds(IEnumerable<long> ids)
        {
            return GetFilteredEntities().Where(e => ids.Contains(e.Id.Value));
        }


        public IEventRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            // Because this instance is passed as the parent, the device filter is applied on top
            // of whatever this repository already filters. The same holds for the other factory
            // methods below.
            return new PerDeviceEventRepo(SessionWrapper, this, devices);
        }

        public IEventRepo GetRepoForIds(IEnumerable<long> ids)
        {
            return new PerIdEventRepo(SessionWrapper, this, ids);
        }

        public IEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices)
        {
            return new PerDeviceNonHiddenEventRepo(SessionWrapper, this, devices);
        }

        public IEventRepo GetRepoForRules(IEnumerable<long> ruleIds)
        {
            return new FilterByRulesEventRepo(SessionWrapper, this, ruleIds);
        }

        public IEventRepo GetRepoForEventsOlderThan(DateTime timestamp)
        {
            return new MinTimeEventRepo(SessionWrapper, this, timestamp);
        }

        public IEventRepo GetRepoForEventsInRange(Obtarel.Collections.Range<DateTime> range)
        {
            return new RangeEventRepo(SessionWrapper, this, range);
        }

        public IEventRepo GetFilteredRepo(Expression<Func<Event, bool>> whereClause)
        {
            return new FilterUsingLinqEventRepo(SessionWrapper, this, whereClause);
        }

        public IEnumerable<Event> FindForTrendView(Obtarel.Collections.Range<long> range)
        {
            // Keeps events that overlap the tick range: those that started inside it, or started
            // earlier but were still running at its start. With range 100 to 200, an event
            // starting at 80 with duration 30 ends at 110 and is kept. One starting at 80 with no
            // duration is dropped. Hidden events and events hidden from the trend view are
            // excluded, and results are ordered by start time.
            var startTicks = range.Start;
            var endTicks = range.End;
            return GetFilteredEntities().Where(e => (!e.Hide && !e.HideInTrendView) &&
                                                    ((e.TimeStarted >= startTicks
                                                            || (e.Duration.HasValue && e.TimeStarted + e.Duration >= startTicks))
                                                         && e.TimeStarted <= endTicks))
                .OrderBy(e => e.TimeStarted);
        }


        public IEnumerable<Event> FindByTimeRange(Obtarel.Collections.Range<long> range)
        {
            var startTicks = range.Start;
            var endTicks = range.End;
            // Uses the same overlap test as FindForTrendView but ignores both hide flags.
            return GetFilteredEntities()
                .Where(e => ((e.TimeStarted >= startTicks ||
                              (e.Duration.HasValue && e.TimeStarted + e.Duration >= startTicks))
                             && e.TimeStarted <= endTicks))
                .OrderBy(e => e.TimeStarted);
        }

        public IQueryable<Event> GetEventsInGroup(EventGroup group)
        {
            return GetFilteredEntities().Where(e => e.EventGroup == group);
        }

        public IQueryable<Event> GetEventsFromGroups(IList<EventGroup> groups)
        {
            // Matches events whose group is any of the given groups, so an empty list yields no
            // events.
            return GetFilteredEntities().Where(e => groups.Contains(e.EventGroup));
        }
    }
}
