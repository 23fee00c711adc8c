/*
 * Reads alarm entries for a set of devices within a time window from the common NHibernate
 * session.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Collections;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class PmuAlarmEntryRepo : BaseRepo<PmuAlarmEntry>, IPmuAlarmEntryRepo
    {
        public PmuAlarmEntryRepo(NhSessionWrapper sessionWrapper ) : base(sessionWrapper) { }

        public IEnumerable<PmuAlarmEntry> FindForRange(int[] allowedDevices, Range<long> timeRange)
        {
            var startTime = timeRange.Start;
            var endTime = timeRange.End;
            // Both ends of the range are inclusive and results are sorted by EventTimestamp. An
            // empty allowedDevices array yields no rows.
            return this.Session.Query<PmuAlarmEntry>()
                .Where(e => allowedDevices.Contains(e.PmuId) && e.EventTimestamp >= startTime && e.EventTimestamp <= endTime)
                .OrderBy(e=>e.EventTimestamp);
        }
    }
}
