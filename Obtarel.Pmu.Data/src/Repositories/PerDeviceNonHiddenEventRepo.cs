/*
 * Keeps the base class's device filter and also drops events whose Hide flag is set, so only
 * visible events from the given devices remain.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class PerDeviceNonHiddenEventRepo : PerDeviceEventRepo
	{
		public PerDeviceNonHiddenEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, IEnumerable<int> devs)
			: base(sessionWrapper, parent, devs)
		{
		}
		protected override IQueryable<Event> GetFilteredEntities()
			=> from e in base.GetFilteredEntities()
			   where e.Hide == false
			   select e;
	}
}
