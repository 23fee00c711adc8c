/*
 * Self-managed repository of weighted aggregate values. Reads run a trend generator over a long
 * time range and an interval in seconds, with a Func<bool> cancellation check. Invalidation takes
 * a PMU and its timestamps and is processed for given PMUs up to a per-PMU cap (default 100) or
 * canceled per PMU; ranges can also be deleted or refreshed. Every call except InvalidateCache
 * accepts an optional profiler factory that returns IDisposable.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface ICachedAggregateValuesRepo : IRepo<WeightedTimestampedAggregateValues>, ISelfManagedRepo
	{
		CachedResults GetAggregatesForValueDefinitions(IAggregateTrendGenerator generator, Range<long> timeRange, TrendDataGeneratorSettings generatorSettings, int aggregateIntervalInSeconds, Func<bool> requestCanceled, Func<string, IDisposable> profilerfn = null);
		void InvalidateCache(int pmuId, List<long> timestamps);
		void DeleteCache(int pmuId, Range<long> timerange, Func<string, IDisposable> profilerfn = null);
		int ProcessInvalidationRequests(IEnumerable<int> pmus, int maxRequestsPerPmu = 100, Func<string, IDisposable> profilerfn = null);
		void CancelAllInvalidationRequests(int pmuId, Func<string, IDisposable> profilerfn = null);
		void RefreshAllBlocks(IEnumerable<int> pmus, long start, long end, AggregateInterval interval, Func<string, IDisposable> profilerFn = null);
	}
}
