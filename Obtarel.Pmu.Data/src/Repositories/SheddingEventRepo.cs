/*
 * Reads load-shedding events from the common session, including those that overlap a tick range.
 * It also hands out a repository limited to non-hidden events, built on top of this one.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Collections;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class SheddingEventRepo : BaseRepo<SheddingEvent>, ISheddingEventRepo
    {
        public SheddingEventRepo(NhSessionWrapper nh) : base(nh) 
        {
        }

        public ISheddingEventRepo GetNonHiddenRepo()
        {
            return new NonHiddenSheddingEventRepo(this.SessionWrapper, this);
        }

        public IEnumerable<SheddingEvent> FindByTimeRange(Range<long> range)
        {
            long startTicks = range.Start;
            long endTicks = range.End;
            // An event is included if it starts inside the range, or starts earlier but its
            // TimeStarted + Duration reaches the range start. With range 100..200, an event
            // starting at 80 with duration 30 is included. With a null duration it is not.
            return this.Session.Query<SheddingEvent>()
                .Where(e => (e.TimeStarted >= startTicks || (e.Duration != null && (e.TimeStarted + e.Duration) >= startTicks))
                                          && e.TimeStarted <= endTicks)
                .OrderBy(e => e.TimeStarted);
        }
    }
}
