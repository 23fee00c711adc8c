/*
 * Distance event repository with reads by ids, by long time range and for unsent events. The
 * narrowings for devices, non-hidden devices, ids or internal-only events each return an
 * IDistanceEventRepo, so they can be applied to one another's result.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using log4net;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IDistanceEventRepo : IRepo<DistanceEvent>
	{
		IEnumerable<DistanceEvent> FindByEventIds	(IEnumerable<long> ids);
		IDistanceEventRepo GetRepoForDevices		(IEnumerable<int> devices);
		IDistanceEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices);
		IDistanceEventRepo GetRepoForIds			(IEnumerable<long> ids);
		IDistanceEventRepo GetInternalOnlyRepo();

		IEnumerable<DistanceEvent> FindByTimeRange(Range<long> range);
		IEnumerable<DistanceEvent> GetUnsentEvents();
	}
}
