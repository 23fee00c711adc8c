/*
 * Diff event repository with reads for unfinished and unsent events, a long time range, and a list
 * of ids. The narrowings for devices, non-hidden devices or ids each return another
 * IDiffEventRepo, so they can be applied to one another's result.
 */
using System;
using System.Collections.Generic;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using log4net;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IDiffEventRepo : IRepo<DiffEvent>
    {
        IEnumerable<DiffEvent> GetUnfinishedEvents();
        IEnumerable<DiffEvent> FindByTimeRange(Range<long>	range);
        IEnumerable<DiffEvent> FindByEventIds(IEnumerable<long> ids);
        IDiffEventRepo GetRepoForDevices(IEnumerable<int> devices);
        IDiffEventRepo GetNonHiddenRepoForDevices(IEnumerable<int> devices);
        IDiffEventRepo GetRepoForIds(IEnumerable<long> ids);
		IEnumerable<DiffEvent> GetUnsentEvents();
	}
}
