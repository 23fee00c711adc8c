/*
 * Distance zone repository returning the list of zones for one long power line id.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using log4net;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IDistanceZoneRepo : IRepo<DistanceZone>
	{
		List<DistanceZone> GetAllForPowerline(long lineId);
	}
}
