/*
 * Tracks the time partitions of PMU measurement data, each a database whose name parses into a key
 * carrying a device id and a date tag. The cache is keyed by database name and is built on first
 * use from the server's database listing. The base class reaches it through the cache hooks
 * overridden here. Lookups by device or time range scan the cached values and order them by date
 * tag. DestroyAllPartitionsChuckNorrisStyle drops every cached database and empties the cache.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Data.Partitioning
{
    /// <summary>
    /// Partition manager for PMU data split by time (the key manager's interval), caching the
    /// partitions by database name, filled from the databases on the server.
    /// </summary>
    internal class MeasPartitionManager : BasePartitionManager<PmuTimePartitionKey>, IMeasPartitionManager
    {
        private readonly IPmuTimeKeyManager _keyManager;
        private ConcurrentDictionary<string, PartitionInfo<PmuTimePartitionKey>> _partitions;
        private readonly object _partitionCreateLock = new object();

        public MeasPartitionManager(IPmuTimeKeyManager keyManager, IPartitionActions<PmuTimePartitionKey> actions) : base(actions)
        {
            _keyManager = keyManager;
        }

        public IPmuTimeKeyManager KeyManager
        {
            get { return _keyManager; }
        }

        private ConcurrentDictionary<string, PartitionInfo<PmuTimePartitionKey>> Partitions
        {
            get
            {
                // Double-checked lazy load. The outer check skips the lock once the cache is
                // loaded, and the inner check stops a thread that waited on the lock from loading
                // the databases a second time.
                if (_partitions == null)
                {
                    lock (_partitionCreateLock)
                    {
                        if (_partitions == null)
                        {
                            var partitions = new ConcurrentDictionary<string, PartitionInfo<PmuTimePartitionKey>>();
                            // Null keys are skipped. TryAdd keeps the first entry when two keys
                            // share a name.
                            foreach (var key in LoadAllPartitionsFromDb().Where(k => k != null))
                                partitions.TryAdd(key.Name, LoadDbVersion(key));
                            // The field is assigned only after the loop finishes, so an exception
                            // while loading leaves it null and the next access tries again.
                            _partitions = partitions;
                            Log.Info(string.Format("Loaded {0} {1} partitions", partitions.Count, _keyManager.Name));
                        }
                    }
                }
                return _partitions;
            }
        }

        protected override bool IsPartitionInCache(PmuTimePartitionKey key)
        {
            return Partitions.ContainsKey(key.Name);
        }

        protected override void RemovePartitionFromCache(PmuTimePartitionKey key)
        {
            // Removal runs under the same per-key lock that DestroyAllPartitionsChuckNorrisStyle
            // holds while dropping that partition.
            using (GetPartitionLock(key).Acquire())
            {
                Partitions.TryRemove(key.Name);
            }
        }

        protected override PartitionInfo<PmuTimePartitionKey> GetOrInsertUniquePartitionKey(PmuTimePartitionKey key)
        {
            // The factory runs only for names that are not cached. Under a race
            // ConcurrentDictionary may run it twice but stores one value, so the returned entry
            // may carry the key of the winning call.
            return Partitions.GetOrAdd(key.Name, name => LoadDbVersion(key));
        }

        public override IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetAllPartitions()
        {
            return Partitions.Values;
        }

        /// <summary>
        /// Returns null when the partition is not cached and CreateIfNeeded is false. The result
        /// carries the asked key, so a stateless key gets a stateless session.
        /// </summary>
        public override PartitionInfo<PmuTimePartitionKey> GetPartition(PmuTimePartitionKey key)
        {
            if (key == null)
                return null;
            if (key.CreateIfNeeded)
                EnsurePartitionExists(key);

            var partition = Partitions.GetOrDefault(key.Name);
            if (partition == null || partition.Key.IsStateless == key.IsStateless)
                return partition;
            // This substitute is not cached, so the cached entry keeps its own key and
            // statefulness.
            return new PartitionInfo<PmuTimePartitionKey>(this, key);
        }

        public IIndexable<PartitionInfo<PmuTimePartitionKey>> GetPartitionsForDevice(int pmuId)
        {
            // Ordered by date tag, so the last element is the device's newest partition, which
            // GetLastPartition relies on. An unknown device gives an empty list, and
            // GetLastPartition then returns null.
            return Partitions.Values.Where(p => p.Key.PmuId == pmuId).OrderBy(p => p.Key.DateTag).AsIndexable();
        }

        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetPartitionsForTimeRange(Range<long> range)
        {
            // Both ends are mapped to date tags and the filter is inclusive at both, so every
            // partition with a tag between them is returned in tag order, for all devices.
            var first = _keyManager.GetDateTag(range.Start);
            var last = _keyManager.GetDateTag(range.End);
            return Partitions.Values.Where(p => p.Key.DateTag >= first && p.Key.DateTag <= last).OrderBy(p => p.Key.DateTag);
        }

        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetPartitionsForTimeRange(int pmuId, Range<long> range)
        {
            return GetPartitionsForTimeRange(range).Where(p => p.Key.PmuId == pmuId);
        }

        public PartitionInfo<PmuTimePartitionKey> GetLastPartition(int pmuId)
        {
            return GetPartitionsForDevice(pmuId).LastOrDefault();
        }

        protected override string CreateDbSqlFilename
        {
            get { return "CreateAlvedexDb.sql"; }
        }

        protected override string GetAllDatabasesSql
        {
            get
            {
                // Lists the databases named with either prefix of this family, as in
                // CounterPartitionManager.
                const string sql = "SELECT schema_name FROM information_schema.schemata " +
                                   "WHERE (schema_name LIKE N'[{prefix}%' OR schema_name LIKE N'{prefix}%' OR schema_name LIKE N'[{alternative}%' OR schema_name LIKE N'{alternative}%')";
                // Each of the four patterns pairs one of the two prefixes with or without a
                // leading '['. The placeholders are replaced as plain text, so the prefixes reach
                // the SQL unchanged.
                return sql.Replace("{prefix}", _keyManager.DataBasePrefix)
                    .Replace("{alternative}", _keyManager.DataBaseAlternativePrefix);
            }
        }

        public override void DestroyAllPartitionsChuckNorrisStyle()
        {
            // ToList takes a snapshot because entries are removed from the dictionary inside the
            // loop.
            foreach (var partition in Partitions.Values.ToList())
            {
                using (GetPartitionLock(partition.Key).Acquire())
                using (var conn = Actions.GetDbConnection())
                {
                    try
                    {
                        DropDatabase(partition.Key, conn);
                    }
                    finally
                    {
                        // The entry is removed even when the drop throws. The exception still
                        // propagates and ends the loop, leaving later partitions untouched.
                        Partitions.TryRemove(partition.Key.Name);
                    }
                }
            }
        }

        protected override PmuTimePartitionKey CreatePartitionKeyFromName(string name)
        {
            PmuTimePartitionKey key;
            // Returns null when the name does not parse as a key of this key manager.
            return PmuTimePartitionKey.TryParse(name, _keyManager, out key) ? key : null;
        }
    }
}
