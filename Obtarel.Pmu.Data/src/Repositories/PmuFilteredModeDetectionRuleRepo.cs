/*
 * Mode detection rule view limited to given devices, created by
 * ModeDetectionRuleRepo.GetRepoForDevices with that repository as parent.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PmuFilteredModeDetectionRuleRepo : FilteredModeDetectionRuleRepo
    {
        private readonly List<int> _devices;

        public IEnumerable<int> UserDevices => _devices;

        public PmuFilteredModeDetectionRuleRepo(NhSessionWrapper sessionWrapper, IModeDetectionRuleRepo parent, IEnumerable<int> devs) :
            base(sessionWrapper, parent)
        {
            _devices = devs.ToList();
        }

        protected override IQueryable<ModeDetectionRule> GetFilteredEntities()
        {
            // An empty device list returns no rules rather than all of them.
            if(_devices.Count == 0)
            {
                return Enumerable.Empty<ModeDetectionRule>().AsQueryable();
            }

            if(_devices.Count == 1)
            {
                var id = _devices[0];
                // Only the low 16 bits of PmuId are compared, so a rule with PmuId 0x10005 matches
                // device 5; the multi-device branch below masks the same way.
                return GetAllParentEntities().Where(e => (e.PmuId & 0xFFFF) == id);
            }

            return GetAllParentEntities().Where(e => _devices.Contains(e.PmuId & 0xFFFF));
        }
    }
}
