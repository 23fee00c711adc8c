/*
 * Supplies the shared diff-event queries for filtered repositories. Concrete subclasses define
 * GetFilteredEntities, and every query here starts from that narrowed set. The GetRepoFor methods
 * pass this instance as the parent of a new filtered repository. The new repository's filter
 * therefore stacks on top of this one's.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal abstract class FilteredDiffEventRepo : FilteredRepo<DiffEvent>, IDiffEventRepo
    {
        public FilteredDiffEventRepo(NhSessionWrapper sessionWrapper, IDiffEventRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        public IEnumerable<DiffEvent> GetUnfinishedEvents()
        {
            // A null Duration marks an event that has not ended yet.
            return GetFilteredEntities().Where(e => e.Duration == null);
        }

        public IEnumerable<DiffEvent> FindByEventIds(IEnumerable<long> ids)
        {
            // Id is nullable here, so Value is read; the ids sequence is captured into the query
            // and enumerated when the query runs.
            return GetFilteredEntities().Where(e => ids.Contains(e.Id.Value));
        }

        public IDiffEventRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            // Passing this as the parent keeps the current filter in force beneath the device
            // filter.
            return new PerDeviceDiffEventRepo(SessionWrapper, this, devices);
        }

        public IDiffEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices)
        {
            return new PerDeviceNonHiddenDiffEventRepo(SessionWrapper, this, devices);
        }

        public IDiffEventRepo GetRepoForIds(IEnumerable<long> ids)
        {
            return new PerIdDiffEventRepo(SessionWrapper, this, ids);
        }

        public IEnumerable<DiffEvent> FindByTimeRange(Range<long> range)
        {
            var startTicks = range.Start;
            var endTicks = range.End;
            // An event matches if it starts inside the range or ends at or after its start; e.g.
            // for range 100..200, an event started at 50 lasting 60 ends at 110 and matches, but
            // an event started at 50 with no Duration does not.
            return GetFilteredEntities()
                .Where(e => (e.TimeStarted >= startTicks || e.Duration.HasValue && e.TimeStarted + e.Duration >= startTicks) && e.TimeStarted <= endTicks)
                .OrderBy(e => e.TimeStarted);
        }

        public IEnumerable<DiffEvent> GetUnsentEvents()
        {
            return GetFilteredEntities().Where(e => !e.NotificationSent);
        }
    }
}
