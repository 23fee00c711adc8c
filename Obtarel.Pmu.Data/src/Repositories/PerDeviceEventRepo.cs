/*
 * Narrows a parent event repository to the events whose device matches one of a fixed list of
 * device ids. The filter compares only the low 16 bits of each event's PmuId, so an event with
 * PmuId 0x00030005 is kept when 5 is in the list.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class PerDeviceEventRepo : FilteredEventRepo
    {
        readonly List<int> _devices;

        public IEnumerable<int> UserDevices => _devices;

        public PerDeviceEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, IEnumerable<int> devs) 
            : base(sessionWrapper, parent)
        {
            // ToList takes a separate copy, so changes to the caller's sequence after construction
            // do not change the filter.
            this._devices = devs.ToList();
        }

        protected override IQueryable<Obtarel.Pmu.Entities.Event> GetFilteredEntities()
        {
            // An empty device list yields an empty query and does not touch the parent repository
            // at all.
            if (this._devices.Count == 0)
            {
                return Enumerable.Empty<Obtarel.Pmu.Entities.Event>().AsQueryable();
            }

            if (this._devices.Count == 1)
            {
                // Use an equality check if only one device is allowed
                var id = this._devices[0];
                return this.GetAllParentEntities().Where(e => (e.PmuId & 0xFFFF) == id);
            }

            return this.GetAllParentEntities().Where(e => (this._devices.Contains(e.PmuId & 0xFFFF)));
        }
    }
}
