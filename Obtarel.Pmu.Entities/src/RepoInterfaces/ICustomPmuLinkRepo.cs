/*
 * Custom PMU link repository returning the sorted active lines, the sorted lines at a DateTime,
 * and the links for a PMU pair.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface ICustomPmuLinkRepo : IRepo<CustomPmuLink>
	{
		IEnumerable<CustomPmuLink> GetActiveLinesSorted();
		IEnumerable<CustomPmuLink> GetLinesSorted(DateTime timestamp);
		IEnumerable<CustomPmuLink> GetByPmuPair(int left, int right);
	}
}
