/*
 * Queries DistanceEvent rows through the base repository's session and hands out narrowed
 * repositories built on top of this one. The query methods return deferred queries, so the
 * database is read only when the caller enumerates them.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Collections;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class DistanceEventRepo : BaseRepo<DistanceEvent>, IDistanceEventRepo
    {
        public DistanceEventRepo(NhSessionWrapper nh)
            : base(nh)
        {
        }

        private IQueryable<DistanceEvent> GetQuery()
        {
            return this.Session.Query<DistanceEvent>();
        }

        public IEnumerable<DistanceEvent> FindByEventIds(IEnumerable<long> ids)
        {
            IQueryable<DistanceEvent> query = this.GetQuery();

            // The id list becomes part of the query, so matching is done by the database.
            return query.Where(e => ids.Contains(e.Id));
        }

        public IDistanceEventRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            // Each narrowed repository, including the internal-only one below, gets the same
            // session wrapper and this repository.
            return new PerDeviceDistanceEventRepo(this.SessionWrapper, this, devices);
        }
        public IDistanceEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices)
        {
            return new PerDeviceNonHiddenDistanceEventRepo(this.SessionWrapper, this, devices);
        }

        public IDistanceEventRepo GetRepoForIds(IEnumerable<long> ids)
        {
            return new PerIdDistanceEventRepo(this.SessionWrapper, this, ids);
        }

        public IDistanceEventRepo GetInternalOnlyRepo()
        {
            return new InternalOnlyDistanceEventRepo(this.SessionWrapper, this);
        }

        public IEnumerable<DistanceEvent> FindByTimeRange(Range<long> range)
        {
            long startTicks = range.Start;
            long endTicks = range.End;

            // Unlike the DiffEvent version, only the start time is tested, so an event must begin
            // inside the inclusive range. For range 100..200, an event starting at 50 is dropped
            // whatever its duration, and events at 100 or 200 are kept.
            var query = this.GetQuery()
                .Where(e => e.TimeStarted >= startTicks && e.TimeStarted <= endTicks)
                .OrderBy(e => e.TimeStarted);

            return query;
        }

        public IEnumerable<DistanceEvent> GetUnsentEvents()
        {
            // Returns only events whose NotificationSent flag is false.
            return this.GetQuery().Where(e => e.NotificationSent == false);
        }
    }
}
