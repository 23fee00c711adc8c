/*
 * PMU-partitioned frame info repository. It offers recent frames capped by a list length, and
 * missing uint counter ranges for a tick window at a requested fps. That search takes a cancel
 * check and can optionally extrapolate into the future. A PMU can be cleared, and time info is
 * found by counter, or found or extrapolated by ticks.
 */
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IFrameInfoRepo: IPmuPartitionedRepo<FrameInfo>
	{
		IEnumerable<FrameInfo>			GetRecentFrames		(int pmuId, int maxListLength);
		List<Range<uint>>				GetMissingRanges	(int pmuId, int requestedFps, long startTime, long endTime, Func<bool> cancelCondition, bool canExtrapolateIntoFuture = false);
        void							ClearRepoForPmuId	(int pmuId);
		FrameTimeInfo					FindOrExtrapolateByTime (int pmuId, long ticks);
		FrameTimeInfo					FindByCounter(int pmuId, uint counter);
	}
}
