/*
 * Mode detection rule repository over the shared session wrapper; it can hand out a view
 * restricted to given devices, with itself as that view's parent.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class ModeDetectionRuleRepo : BaseRepo<ModeDetectionRule>, IModeDetectionRuleRepo
    {
        public ModeDetectionRuleRepo(NhSessionWrapper wrapper) : base(wrapper)
        {
        }

        public IModeDetectionRuleRepo GetRepoForDevices(IEnumerable<int> pmus)
        {
            return new PmuFilteredModeDetectionRuleRepo(SessionWrapper, this, pmus);
        }
    }
}
