/*
 * Narrows the parent's mode events to the given quantities, which are copied into a list at
 * construction. No quantities yields an empty in-memory query that never calls the parent. One
 * quantity compares by equality, and several use Contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class PerQuantityModeEventRepo : FilteredModeEventRepo
	{
		private readonly List<long> _qtys;

		public PerQuantityModeEventRepo(NhSessionWrapper sessionWrapper, IModeEventRepo parent, IEnumerable<long> qtys)
			: base(sessionWrapper, parent)
		{
			_qtys = qtys.ToList();
		}

		protected override IQueryable<ModeEvent> GetFilteredEntities()
		{
			if (_qtys.Count == 0)
				return Enumerable.Empty<ModeEvent>().AsQueryable();

			if (_qtys.Count == 1)
			{
				var q = _qtys[0];
				return GetAllParentEntities().Where(e => e.Quantity == q);
			}
			return GetAllParentEntities().Where(e => _qtys.Contains(e.Quantity));
		}
	}
}
