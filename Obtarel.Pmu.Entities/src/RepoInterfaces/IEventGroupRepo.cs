/*
 * Event group repository. CreateOrUpdateEventGroup takes one event and returns an EventGroup.
 * Groups are found by start time within a tick tolerance, or as groups without a sent notification
 * that are older than a timestamp. Device-scoped pages take a DateTime range, sorting and optional
 * grouping options.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IEventGroupRepo : IRepo<EventGroup>
	{
		EventGroup CreateOrUpdateEventGroup(Event e);
		IList<EventGroup> FindByStartTimeRange(long evtTimestamp, long ticksTolerance);
		IEnumerable<EventGroup> FindGroupsWithoutNotificationSent(long olderThanTimestamp);
		ResultPage<EventGroup> GetPageSortedForDevices(IList<int> devices, Range<DateTime> allowedRange, int start, int count, string property, bool descending, EventGroupingOpts opts = null);
	}
}
