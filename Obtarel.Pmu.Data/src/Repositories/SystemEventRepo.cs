/*
 * Repository for SystemEvent entities; the class adds no members beyond what BaseRepo provides.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class SystemEventRepo : BaseRepo<SystemEvent>, ISystemEventRepo
    {
        public SystemEventRepo(NhSessionWrapper repo) : base(repo)
        {
        }
    }
}
