/*
 * Narrows the parent's mode events to the given PMU ids, which are copied into a list at
 * construction and exposed through UserDevices. No ids gives an in-memory empty query that never
 * calls the parent. One id compares by equality, and several use Contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class PerPmuModeEventRepo : FilteredModeEventRepo
	{
		private readonly List<int> _devices;
		public IEnumerable<int> UserDevices => _devices;
		public PerPmuModeEventRepo(NhSessionWrapper sessionWrapper, IModeEventRepo parent, IEnumerable<int> devs)
			: base(sessionWrapper, parent)
		{
			_devices = devs.ToList();
		}
		protected override IQueryable<ModeEvent> GetFilteredEntities()
		{
			if (_devices.Count == 0)
				return Enumerable.Empty<ModeEvent>().AsQueryable();
			if (_devices.Count == 1)
			{
				var id = _devices[0];
				return GetAllParentEntities().Where(e => e.PmuId == id);
			}
			return GetAllParentEntities().Where(e => _devices.Contains(e.PmuId));
		}
	}
}
