/*
 * PMU-partitioned HarmCounterInfo repository returning the recent counters and the missing uint
 * ranges between two counters, with a cancel check.
 */
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IHarmCounterInfoRepo : IPmuPartitionedRepo<HarmCounterInfo>
	{
		IEnumerable<HarmCounterInfo>	GetRecentHarmCounters	(int pmuId, int maxListLength);
		List<Range<uint>>				GetMissingRanges		(int pmuId, uint startCounter, uint endCounter, Func<bool> cancelCondition);
	}
}
