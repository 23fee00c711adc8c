/*
 * Reads local trigger data through the shared base repository session; GetTriggerForPmu returns
 * that PMU's most recently modified entry, or null when none exists.
 */
using System.Linq;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class LocalTriggerDataRepo : BaseRepo<LocalTriggerData>, ILocalTriggerDataRepo
    {
        public LocalTriggerDataRepo(NhSessionWrapper sessionWrapper) : base(sessionWrapper)
        {
        }

        public LocalTriggerData GetTriggerForPmu(int pmuId)
        {
            return Session
                .Query<LocalTriggerData>()
                .Where(d => d.PmuId == pmuId)
                .OrderByDescending(d => d.LastModifiedDate)
                .FirstOrDefault();
        }
    }
}
