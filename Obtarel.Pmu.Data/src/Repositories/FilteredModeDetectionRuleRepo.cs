/*
 * Gives a filtered mode-detection-rule repository a way to narrow further by PMU, with this
 * instance as the parent filter.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal abstract class FilteredModeDetectionRuleRepo : FilteredRepo<ModeDetectionRule>, IModeDetectionRuleRepo
    {
        public FilteredModeDetectionRuleRepo(NhSessionWrapper sessionWrapper, IModeDetectionRuleRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        public IModeDetectionRuleRepo GetRepoForDevices(IEnumerable<int> pmus)
        {
            return new PmuFilteredModeDetectionRuleRepo(SessionWrapper, this, pmus);
        }
    }
}
