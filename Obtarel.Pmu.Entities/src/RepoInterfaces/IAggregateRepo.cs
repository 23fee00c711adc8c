/*
 * Aggregate repository with lookups by PMU and DateTime, by PMU and a long time range together
 * with harmonic value definitions, and for the last aggregate of an id.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IAggregateRepo : IRepo<Aggregate>
	{
		IEnumerable<Aggregate> FindByPmuTimestamp(int pmuId, DateTime dateTime);
		IEnumerable<Aggregate> FindByPmuTimerange(int pmuId, Range<long> range, IEnumerable<HarmValueDefinition> defs);
		Aggregate LastOrDefault(int id);
	}
}
