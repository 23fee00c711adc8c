/*
 * Distance event view over a parent repository, limited to events where either end, LeftPmuId or
 * RightPmuId, is among the device ids copied at construction.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PerDeviceDistanceEventRepo : FilteredDistanceEventRepo
    {
        private readonly List<int> _devices;

        public IEnumerable<int> UserDevices => _devices;

        public PerDeviceDistanceEventRepo(NhSessionWrapper sessionWrapper, IDistanceEventRepo parent, IEnumerable<int> devs) :
            base(sessionWrapper, parent)
        {
            _devices = devs.ToList();
        }

        protected override IQueryable<DistanceEvent> GetFilteredEntities()
        {
            // An empty device list gives an empty result, not the unfiltered set.
            if(_devices.Count == 0)
            {
                return Enumerable.Empty<DistanceEvent>().AsQueryable();
            }

            // A single device is compared directly instead of through Contains on the list.
            if(_devices.Count == 1)
            {
                var id = _devices[0];
                return GetAllParentEntities().Where(e => e.LeftPmuId == id || e.RightPmuId == id);
            }

            return GetAllParentEntities().Where(e => _devices.Contains(e.LeftPmuId) || _devices.Contains(e.RightPmuId));
        }
    }
}
