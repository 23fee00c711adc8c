/*
 * Measurement group repository with per-PMU reads of all groups, the last group, and the group at
 * a tick timestamp. ChangeLastGroupForPmu takes a Func from MeasurementGroup to MeasurementGroup
 * and returns a MeasurementGroup.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IMeasurementGroupRepo : IRepo<MeasurementGroup>
	{
		IEnumerable<MeasurementGroup> GetAllGroupsForDevice			(int pmuId);
		MeasurementGroup GetLastMeasurementGroupForDevice			(int pmuId);
		MeasurementGroup GetMeasurementGroupForTimestamp			(int pmuId, long ticks);
		MeasurementGroup ChangeLastGroupForPmu(int pmuId, Func<MeasurementGroup, MeasurementGroup> func);
	}
}
