/*
 * Shedding event view over a parent repository that keeps only events whose Hide flag is false and
 * adds a time-range search over them.
 */
using Obtarel.Collections;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class NonHiddenSheddingEventRepo : FilteredRepo<SheddingEvent>, ISheddingEventRepo
    {
        public NonHiddenSheddingEventRepo(NhSessionWrapper sessionWrapper, ISheddingEventRepo parent) : base(sessionWrapper, parent)
        {
        }

        public ISheddingEventRepo GetNonHiddenRepo()
        {
            return this;
        }

        protected override IQueryable<SheddingEvent> GetFilteredEntities() => GetAllParentEntities().Where(e => e.Hide == false);

        public IEnumerable<SheddingEvent> FindByTimeRange(Range<long> range)
        {
            long startTicks = range.Start;
            long endTicks = range.End;

            // An event matches if it starts inside the range or has a duration that carries it to
            // the range start. For range 100–200, start 80 with duration 30 matches (80 + 30 = 110
            // ≥ 100); start 80 with no duration does not.
            return GetFilteredEntities()
                .Where(e => (e.TimeStarted >= startTicks || (e.Duration != null && e.TimeStarted + e.Duration >= startTicks)) && e.TimeStarted <= endTicks)
                .OrderBy(e => e.TimeStarted);
        }
    }
}
