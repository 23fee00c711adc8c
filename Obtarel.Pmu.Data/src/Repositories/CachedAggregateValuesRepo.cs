/*
 * Serves trend aggregates for a set of value definitions. The asked range is widened to whole
 * cache blocks, and each definition is checked for a full, complete set of blocks across the
 * device's time partitions. All failing definitions go to the generator in one call; its channels
 * are written back block by block, replacing stored copies. The cached and generated blocks are
 * then merged, trimmed to the asked range, and returned with the share served from cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Caching;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    /// <summary>
    /// Trend aggregates cached in blocks (Cache60x1s, Cache60x1m, Cache24x1h) in each device's
    /// aggregate partitions. A channel whose blocks are all there and complete is read from the
    /// cache; the others are computed by the generator over whole blocks and stored. Saved
    /// measurements leave invalidation requests for the times they touch.
    /// </summary>
    internal class CachedAggregateValuesRepo : ICachedAggregateValuesRepo
    {
        private readonly IRepoFactory _factory;
        private readonly IMeasPartitionManager _partitionManager;
        /// <summary>
        /// Used by GetAggregatesForValueDefinitions when the call passes no profiler of its own.
        /// </summary>
        private readonly Func<string, IDisposable> _profilerFn;

        public CachedAggregateValuesRepo(IRepoFactory factory, IMeasPartitionManager partitionManager, bool separateCacheDb, Func<string, IDisposable> profilerFn)
        {
            _factory = factory;
            _partitionManager = partitionManager;
            _profilerFn = profilerFn;
        }

        #region ICachedAggregateValuesRepo

        public CachedResults GetAggregatesForValueDefinitions(IAggregateTrendGenerator generator, Range<long> timeRange, TrendDataGeneratorSettings generatorSettings, int aggregateIntervalInSeconds, Func<bool> requestCanceled, Func<string, IDisposable> profilerfn = null)
        {
            using ((profilerfn ?? _profilerFn)("GetAggregatesForValueDefinitions"))
            {
                // The block interval is derived from the asked interval, and the range is widened
                // to whole blocks. With a span of 100 ticks, 250..430 becomes 200..499, covering
                // the blocks that start at 200, 300 and 400.
                var interval = CachedBlock.GetTargetIntervalType(aggregateIntervalInSeconds);
                var template = CachedBlock.CreateForInterval(interval);
                var span = template.ItemsPerBlock * template.TicksPerItem;
                var blockRange = Range.Create(timeRange.Start / span * span, (timeRange.End / span + 1) * span - 1);

                var blocksPerDef = new Dictionary<ValueDefinition, List<CachedBlock>>();
                var missing = new List<ValueDefinition>();
                foreach (var def in generatorSettings.RequestedDefinitions)
                {
                    // On cancel the loop stops. Definitions not yet checked are neither cached nor
                    // computed, so they are absent from the result but still count in the
                    // percentage's total.
                    if (requestCanceled())
                        break;
                    var blocks = LoadBlocks(def.PmuId, QuantityCode(def), interval, blockRange);
                    // A definition counts as cached only with exactly one block per span and no
                    // block flagged IncompleteFrame. In the example that is 499/100 - 200/100 + 1
                    // = 3 blocks; otherwise all of its blocks are generated again.
                    if (blocks.Count == (int)(blockRange.End / span - blockRange.Start / span) + 1 && blocks.All(b => !b.Flags.IsFlagSet(AggregateCacheFlags.IncompleteFrame)))
                        blocksPerDef[def] = blocks;
                    else
                        missing.Add(def);
                }
                // Counted before generated channels are added, so it measures cache hits only.
                var fromCache = blocksPerDef.Count;

                if (missing.Count > 0 && !requestCanceled())
                {
                    // The generator is asked only for the missing definitions, with invalid-GPS
                    // values included so the stored blocks hold them. The caller's own
                    // IncludeInvalidGps is applied later, when the values are read out.
                    var settings = generatorSettings.Clone();
                    settings.RequestedDefinitions.Clear();
                    settings.RequestedDefinitions.AddRange(missing);
                    settings.IncludeInvalidGps = true;
                    // Computed over the widened range at the block interval's own duration, not
                    // the asked aggregateIntervalInSeconds, so the results fill whole blocks.
                    var computed = generator.GetAggregatesForSpecificChannels(blockRange, new AggregateTrendGeneratorSettings
                    {
                        GeneratorSettings = settings,
                        AggregateIntervalInSeconds = CachedBlock.GetIntervalTypeDurationInSeconds(interval),
                        AlwaysProcessInvalidGps = true
                    });
                    // StoreBlocks both saves and returns the blocks, so generated data is answered
                    // from the same structure as cached data.
                    foreach (var channel in computed)
                        blocksPerDef[channel.ValueDefinition] = StoreBlocks(channel, interval);
                }

                // Blocks cover whole spans, so values are trimmed back to the asked range. They
                // are also sorted, because blocks from several partitions arrive in query order.
                var channels = blocksPerDef.Select(kv => new AggregateChannel(kv.Value
                        .SelectMany(b => b.EnumerateAggregates(generatorSettings.IncludeInvalidGps, true, true))
                        .Where(v => v.Timestamp >= timeRange.Start && v.Timestamp <= timeRange.End)
                        .OrderBy(v => v.Timestamp).ToList().AsIndexable(), kv.Key))
                    .ToList();
                var total = generatorSettings.RequestedDefinitions.Count;
                // Gives the percentage of requested definitions served from cache: 3 of 4 gives
                // 75, and an empty request gives 0 instead of a division by zero.
                return new CachedResults(channels, total == 0 ? 0f : 100f * fromCache / total);
            }
        }

        /// <summary>
        /// Stores one request per run of timestamps that lie at most a second apart, in the
        /// partition of the run's start.
        /// </summary>
        public void InvalidateCache(int pmuId, List<long> timestamps)
        {
            // Sorting lets runs be built in one pass. For example, T, T+0.5 s and T+3 s give [T,
            // T+0.5 s] and [T+3 s, T+3 s]. Each gap is measured from the run's last time, so a
            // chain of close timestamps can span many seconds, and duplicates merge.
            var sorted = timestamps.OrderBy(t => t).ToList();
            var requests = new List<CacheInvalidationRequest>();
            foreach (var t in sorted)
            {
                var last = requests.LastOrDefault();
                if (last != null && t - last.ToTime <= TimeSpan.TicksPerSecond)
                    last.ToTime = t;
                else
                    requests.Add(new CacheInvalidationRequest { FromTime = t, ToTime = t });
            }

            foreach (var request in requests)
            {
                // Each request goes to the partition of its run's start, created if needed. When
                // no session is returned, that request is not stored.
                using (var session = OpenSession(pmuId, request.FromTime, true))
                    session?.Save(request);
            }
        }

        public void DeleteCache(int pmuId, Range<long> timerange, Func<string, IDisposable> profilerfn = null) => throw new NotImplementedException();
        public int ProcessInvalidationRequests(IEnumerable<int> pmus, int maxRequestsPerPmu = 100, Func<string, IDisposable> profilerfn = null) => throw new NotImplementedException();
        public void CancelAllInvalidationRequests(int pmuId, Func<string, IDisposable> profilerfn = null) => throw new NotImplementedException();
        public void RefreshAllBlocks(IEnumerable<int> pmus, long start, long end, AggregateInterval interval, Func<string, IDisposable> profilerFn = null) => throw new NotImplementedException();

        #endregion

        #region Blocks

        /// <summary>
        /// The code is built from the definition and its parent's device id, or from 0 when there
        /// is no parent.
        /// </summary>
        private static long QuantityCode(ValueDefinition def) => AggregateQuantity.FromValueDefinition(def, def.ParentValue?.PmuId ?? 0).ToCode();

        private IRepositorySession OpenSession(int pmuId, long ticks, bool createIfNeeded)
        {
            // The key manager maps device and time to a partition key. Callers check the returned
            // session for null.
            return _partitionManager.OpenRepoSession(_partitionManager.KeyManager.GetKey(pmuId, ticks, createIfNeeded));
        }

        /// <summary>
        /// The blocks of one quantity whose start lies in the range, from every partition of the
        /// device.
        /// </summary>
        private List<CachedBlock> LoadBlocks(int pmuId, long code, AggregateInterval interval, Range<long> range)
        {
            var template = CachedBlock.CreateForInterval(interval);
            // Block addresses bound the query. Every partition of the device that overlaps the
            // range is searched, because a range can cross partition boundaries.
            var first = template.GetCacheBlockAddress(range.Start);
            var last = template.GetCacheBlockAddress(range.End);
            var result = new List<CachedBlock>();
            foreach (var partition in _partitionManager.GetPartitionsForTimeRange(pmuId, range).ToList())
            {
                using (var session = _partitionManager.OpenRepoSession(partition.Key))
                {
                    if (session == null)
                        continue;
                    result.AddRange(Find(session, interval, first, last, code));
                }
            }
            return result;
        }

        private static List<CachedBlock> Find(IRepositorySession session, AggregateInterval interval, int first, int last, long code)
        {
            // Sec01 and Min01 have their own block types; any other interval reads the hourly
            // blocks.
            switch (interval)
            {
                case AggregateInterval.Sec01: return Find<Cache60x1s>(session, first, last, code);
                case AggregateInterval.Min01: return Find<Cache60x1m>(session, first, last, code);
                default: return Find<Cache24x1h>(session, first, last, code);
            }
        }

        private static List<CachedBlock> Find<T>(IRepositorySession session, int first, int last, long code) where T : CachedBlock
        {
            // Both address bounds are inclusive. ToList<CachedBlock> returns the typed rows as
            // their common base type.
            return session.Query<T>().Where(b => b.BlockAddress >= first && b.BlockAddress <= last && b.QuantityCode == code).ToList<CachedBlock>();
        }

        private List<CachedBlock> StoreBlocks(AggregateChannel channel, AggregateInterval interval)
        {
            return SaveItems(channel.ValueDefinition.PmuId, QuantityCode(channel.ValueDefinition), interval, channel.Values);
        }

        /// <summary>
        /// Writes the items into the blocks that hold them, replacing blocks already stored, and
        /// returns those blocks.
        /// </summary>
        private List<CachedBlock> SaveItems(int pmuId, long code, AggregateInterval interval, IEnumerable<WeightedTimestampedAggregateValues> items)
        {
            var template = CachedBlock.CreateForInterval(interval);
            var result = new List<CachedBlock>();
            // Items are grouped by block address, and each group fills a fresh block instead of
            // adding to the stored one.
            foreach (var perBlock in items.GroupBy(v => template.GetCacheBlockAddress(v.Timestamp)))
            {
                var block = CachedBlock.CreateForInterval(interval);
                block.QuantityCode = code;
                block.BlockAddress = perBlock.Key;
                foreach (var item in perBlock)
                    block.SetChildBlockUsingTimestamp(item, true);
                block.CheckIfBlockComplete();
                // The block is added before the session is opened, so the caller gets its values
                // even when there is no partition to store them in.
                result.Add(block);

                using (var session = OpenSession(pmuId, block.Timestamp, true))
                {
                    if (session == null)
                        continue;
                    // Stored blocks with the same address and code are deleted before the save, so
                    // a partition keeps one block per address and quantity.
                    foreach (var old in Find(session, interval, block.BlockAddress, block.BlockAddress, code))
                        session.Delete(old);
                    session.Save(block);
                }
            }
            return result;
        }

        #endregion

        #region IRepo<WeightedTimestampedAggregateValues>

        public WeightedTimestampedAggregateValues Find(object id) => throw new NotImplementedException();
        public IEnumerable<WeightedTimestampedAggregateValues> FindAll() => throw new NotImplementedException();
        public WeightedTimestampedAggregateValues FirstOrDefault() => throw new NotImplementedException();
        public WeightedTimestampedAggregateValues LastOrDefault() => throw new NotImplementedException();
        public ResultPage<WeightedTimestampedAggregateValues> GetPage(int start, int count) => throw new NotImplementedException();
        public ResultPage<WeightedTimestampedAggregateValues> GetPageSorted(int start, int count, string sortProperty, bool descending = false) => throw new NotImplementedException();
        public int Count() => throw new NotImplementedException();
        public void Save(WeightedTimestampedAggregateValues item) => throw new NotImplementedException();
        public void SaveMultiple(IEnumerable<WeightedTimestampedAggregateValues> items) => throw new NotImplementedException();
        public void SaveOrUpdate(WeightedTimestampedAggregateValues item) => throw new NotImplementedException();
        public void Update(WeightedTimestampedAggregateValues item) => throw new NotImplementedException();
        public void UpdateMultiple(IEnumerable<WeightedTimestampedAggregateValues> items) => throw new NotImplementedException();
        public void Delete(WeightedTimestampedAggregateValues item) => throw new NotImplementedException();
        public IQueryable<WeightedTimestampedAggregateValues> Query() => throw new NotImplementedException();

        #endregion
    }
}
