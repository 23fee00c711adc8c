/*
 * Narrows a parent diff-event repository in three ways. The first filters by PMU, where an event
 * matches if either its left or its right PMU is listed. The second does the same and also drops
 * hidden events. The third filters by event id. Each filter copies its list at construction and
 * returns no events for an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PerDeviceDiffEventRepo : FilteredDiffEventRepo
    {
        private readonly List<int> _devices;

        /// <summary>
        /// Exposes the copied device list that the filter was built from.
        /// </summary>
        public IEnumerable<int> UserDevices
        {
            get { return _devices; }
        }

        public PerDeviceDiffEventRepo(NhSessionWrapper sessionWrapper, IDiffEventRepo parent, IEnumerable<int> devs)
            : base(sessionWrapper, parent)
        {
            _devices = devs.ToList();
        }
        protected override IQueryable<DiffEvent> GetFilteredEntities()
        {
            if (_devices.Count == 0)
            {
                return Enumerable.Empty<DiffEvent>().AsQueryable();
            }
            if (_devices.Count == 1)
            {
                int id = _devices[0];
                // A single device uses a plain equality test on either side of the event.
                return GetAllParentEntities().Where(e => e.LeftPmuId == id || e.RightPmuId == id);
            }
            // An event is kept when either of its two PMUs is in the list, so an event between a
            // listed and an unlisted PMU still appears.
            return GetAllParentEntities().Where(e => _devices.Contains(e.LeftPmuId) || _devices.Contains(e.RightPmuId));
        }
    }

    internal class PerDeviceNonHiddenDiffEventRepo : PerDeviceDiffEventRepo
    {
        public PerDeviceNonHiddenDiffEventRepo(NhSessionWrapper sessionWrapper, IDiffEventRepo parent, IEnumerable<int> devs)
            : base(sessionWrapper, parent, devs)
        {
        }

        #region Overrides of PerDeviceDiffEventRepo
        protected override IQueryable<DiffEvent> GetFilteredEntities()
        {
            // Applies the device filter first, then keeps only events with Hide false; an empty
            // device list still yields nothing.
            return base.GetFilteredEntities().Where(e => e.Hide == false);
        }
        #endregion
    }

    internal class PerIdDiffEventRepo : FilteredDiffEventRepo
    {
        private readonly List<Int64> _ids;

        public IEnumerable<Int64> EventIds
        {
            get { return _ids; }
        }

        public PerIdDiffEventRepo(NhSessionWrapper sessionWrapper, IDiffEventRepo parent, IEnumerable<Int64> ids)
            : base(sessionWrapper, parent)
        {
            _ids = ids.ToList();
        }
        protected override IQueryable<DiffEvent> GetFilteredEntities()
        {
            if (_ids.Count == 0)
            {
                return Enumerable.Empty<DiffEvent>().AsQueryable();
            }
            if (_ids.Count == 1)
            {
                long id = _ids[0];
                return GetAllParentEntities().Where(e => e.Id == id);
            }
            // The multi-id branch reads Id.Value, while the single-id branch compares Id directly.
            return GetAllParentEntities().Where(e => _ids.Contains(e.Id.Value));
        }
    }
}
