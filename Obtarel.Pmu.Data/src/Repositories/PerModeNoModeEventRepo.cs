/*
 * Narrows the parent's mode events to the given mode numbers, which are copied into a list at
 * construction. An empty list returns an in-memory empty query without touching the parent. One
 * mode compares by equality, and several use Contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class PerModeNoModeEventRepo : FilteredModeEventRepo
	{
		private readonly List<int> _modes;

		public PerModeNoModeEventRepo(NhSessionWrapper sessionWrapper, IModeEventRepo parent, IEnumerable<int> modes)
			: base(sessionWrapper, parent)
		{
			_modes = modes.ToList();
		}

		protected override IQueryable<ModeEvent> GetFilteredEntities()
		{
			if (_modes.Count == 0)
				return Enumerable.Empty<ModeEvent>().AsQueryable();

			if (_modes.Count == 1)
			{
				var m = _modes[0];
				return GetAllParentEntities().Where(e => e.ModeNo == m);
			}
			return GetAllParentEntities().Where(e => _modes.Contains(e.ModeNo));
		}
	}
}
