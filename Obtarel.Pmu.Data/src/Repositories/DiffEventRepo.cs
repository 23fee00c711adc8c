/*
 * Queries DiffEvent rows through the base repository's session and hands out narrowed repositories
 * built on top of this one. The query methods return deferred queries, so the database is read
 * only when the caller enumerates the result.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Collections;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class DiffEventRepo : BaseRepo<DiffEvent>, IDiffEventRepo
    {
        public DiffEventRepo(NhSessionWrapper nh)
            : base(nh)
        {
        }

        private IQueryable<DiffEvent> GetQuery()
        {
            return this.Session.Query<DiffEvent>();
        }

        public IEnumerable<DiffEvent> GetUnfinishedEvents()
        {
            // An event whose Duration is still null counts as unfinished.
            return from e in this.GetQuery() where e.Duration == null select e;
        }

        public IEnumerable<DiffEvent> FindByEventIds(IEnumerable<long> ids)
        {
            IQueryable<DiffEvent> query = this.GetQuery();

            // The id list becomes part of the query, so the filtering happens in the database and
            // not in memory.
            return query.Where(e => ids.Contains(e.Id.Value));
        }

        public IDiffEventRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            // Each narrowed repository gets the same session wrapper and this repository to build
            // its queries on.
            return new PerDeviceDiffEventRepo(this.SessionWrapper, this, devices);
        }
        public IDiffEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices)
        {
            return new PerDeviceNonHiddenDiffEventRepo(this.SessionWrapper, this, devices);
        }

        public IDiffEventRepo GetRepoForIds(IEnumerable<long> ids)
        {
            return new PerIdDiffEventRepo(this.SessionWrapper, this, ids);
        }

        public IEnumerable<DiffEvent> FindByTimeRange(Range<long> range)
        {
            long startTicks = range.Start;
            long endTicks = range.End;

            // Keeps events that overlap the range: started inside it, or started earlier with a
            // known end at or after the start. For range 100..200, an event at 50 lasting 60 ends
            // at 110 and is kept. An event at 50 with no duration is dropped, as is one at 250.
            var query = this.GetQuery()
                .Where(e => (e.TimeStarted >= startTicks || (e.Duration.HasValue && e.TimeStarted + e.Duration >= startTicks)) && e.TimeStarted <= endTicks)
                .OrderBy(e => e.TimeStarted);

            return query;
        }

        public IEnumerable<DiffEvent> GetUnsentEvents()
        {
            // Only rows with NotificationSent false are returned; rows already marked are skipped.
            return this.GetQuery().Where(e => e.NotificationSent == false);
        }
    }
}
