/*
 * Supplies the shared distance-event queries for filtered repositories. Subclasses define the
 * filtered entity set, and each method queries that set. The factory methods wrap this instance,
 * so a device, id or internal-only filter narrows whatever this repository already filters.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal abstract class FilteredDistanceEventRepo : FilteredRepo<DistanceEvent>, IDistanceEventRepo
    {
        public FilteredDistanceEventRepo(NhSessionWrapper sessionWrapper, IDistanceEventRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        public IEnumerable<DistanceEvent> FindByEventIds(IEnumerable<long> ids)
        {
            // The ids sequence is captured and checked with Contains when the query runs.
            return GetFilteredEntities().Where(e => ids.Contains(e.Id));
        }

        public IDistanceEventRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            return new PerDeviceDistanceEventRepo(SessionWrapper, this, devices);
        }

        public IDistanceEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices)
        {
            return new PerDeviceNonHiddenDistanceEventRepo(SessionWrapper, this, devices);
        }

        public IDistanceEventRepo GetRepoForIds(IEnumerable<long> ids)
        {
            return new PerIdDistanceEventRepo(SessionWrapper, this, ids);
        }

        public IDistanceEventRepo GetInternalOnlyRepo()
        {
            // This instance is passed as the parent, so internal-only filtering stacks on the
            // current filter.
            return new InternalOnlyDistanceEventRepo(SessionWrapper, this);
        }

        public IEnumerable<DistanceEvent> FindByTimeRange(Range<long> range)
        {
            var startTicks = range.Start;
            var endTicks = range.End;
            // Only the start time is tested, so an event that began before range.Start is excluded
            // even if it lasts into the range.
            return GetFilteredEntities()
                .Where(e => e.TimeStarted >= startTicks && e.TimeStarted <= endTicks)
                .OrderBy(e => e.TimeStarted);
        }

        public IEnumerable<DistanceEvent> GetUnsentEvents()
        {
            // Events still waiting for a notification are those with NotificationSent false.
            return GetFilteredEntities().Where(e => !e.NotificationSent);
        }
    }
}
