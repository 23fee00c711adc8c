/*
 * Keeps a cache of counter partitions keyed by PmuId, filled from the server's database list the
 * first time Partitions is read; the constructor does that read when it logs the count. The base
 * class reaches this cache through IsPartitionInCache, GetOrInsertUniquePartitionKey and
 * RemovePartitionFromCache, each taking the per-key lock. Dropping a partition takes the per-key
 * lock and then _partitionCreateLock, drops the database through the base class and removes the
 * cache entry whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Obtarel.Extensions;
using Obtarel.Timers;
using log4net;

namespace Obtarel.Pmu.Data.Partitioning
{
    internal class CounterPartitionManager : BasePartitionManager<CounterPartitionKey>, ICounterPartitionManager
    {
        /// <summary>
        /// Keyed by PmuId alone, so two keys with the same PmuId share one entry.
        /// </summary>
        private ConcurrentDictionary<int, PartitionInfo<CounterPartitionKey>> _partitions;
        private readonly object _partitionCreateLock = new object();

        public CounterPartitionManager(IPartitionActions<CounterPartitionKey> actions) : base(actions)
        {
            Log.Info(string.Format("Loaded {0} COUNTER partitions", Partitions.Count));
        }

        /// <summary>
        /// The field is assigned before RecreatePartitions runs, so the
        /// GetOrInsertUniquePartitionKey calls made during the load see the new dictionary instead
        /// of starting the load again on the same, reentrant lock.
        /// </summary>
        private ConcurrentDictionary<int, PartitionInfo<CounterPartitionKey>> Partitions
        {
            get
            {
                if (_partitions == null)
                {
                    lock (_partitionCreateLock)
                    {
                        if (_partitions == null)
                        {
                            _partitions = new ConcurrentDictionary<int, PartitionInfo<CounterPartitionKey>>();
                            RecreatePartitions();
                        }
                    }
                }

                return _partitions;
            }
        }

        /// <summary>
        /// Does nothing until the first load has happened, so it never triggers the initial load
        /// itself.
        /// </summary>
        private void PartitionRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_partitions == null) 
                return;
            
            Log.Debug("1 minute elapsed since last meas partition refresh");

            RecreatePartitions();
        }

        /// <summary>
        /// Adds each listed database that is not yet cached; existing entries are kept as they are,
        /// and none are removed here.
        /// </summary>
        private void RecreatePartitions()
        {
            var allPartitions = LoadAllPartitionsFromDb();

            foreach (var partitionkey in allPartitions)
            {
                if (partitionkey == null)
                    continue;
                GetOrInsertUniquePartitionKey(partitionkey);
            }
        }

        protected override bool IsPartitionInCache(CounterPartitionKey key)
        {
            return Partitions.ContainsKey(key.PmuId);
        }

        protected override void RemovePartitionFromCache(CounterPartitionKey key)
        {
            using (this.GetPartitionLock(key).Acquire())
            {
                Partitions.TryRemove(key.PmuId);
            }
        }

        protected override PartitionInfo<CounterPartitionKey> GetOrInsertUniquePartitionKey(CounterPartitionKey key)
        {
            using (this.GetPartitionLock(key).Acquire())
            {
                // GetOrAdd keeps the first PartitionInfo stored for a PmuId, so a later key with
                // the same PmuId gets the entry built from the earlier key.
                return Partitions.GetOrAdd(key.PmuId, (id) => LoadDbVersion(key));
            }
        }

        public override IEnumerable<PartitionInfo<CounterPartitionKey>> GetAllPartitions()
        {
            // ConcurrentDictionary.Values is a snapshot taken at the call, so later additions and
            // removals don't change it.
            return Partitions.Values;
        }



        public override PartitionInfo<CounterPartitionKey> GetPartition(CounterPartitionKey key)
        {
            // The partition is created first only when the key asks for it; otherwise an uncached
            // PmuId gets whatever GetOrDefault returns for a missing key.
            if (key.CreateIfNeeded)
            {
                this.EnsurePartitionExists(key);
            }

            return this.Partitions.GetOrDefault(key.PmuId);
        }

        protected override string CreateDbSqlFilename
        {
            get { return "CreateAlvedexDb.sql"; }
        }

        protected override string GetAllDatabasesSql
        {
            get
            {
                // Lists the databases named with either prefix, with or without a leading bracket.
                const string sql = "SELECT schema_name FROM information_schema.schemata " +
                                   "WHERE (schema_name LIKE N'[{prefix}%' OR schema_name LIKE N'{prefix}%' OR schema_name LIKE N'[{alternative}%' OR schema_name LIKE N'{alternative}%')";
                return sql.Replace("{prefix}", CounterPartitionKey.DatabaseNamePrefix)
                    .Replace("{alternative}", CounterPartitionKey.DatabaseNameVirtualPrefix);
            }
        }

        public override void DestroyAllPartitionsChuckNorrisStyle()
        {
            // Iterates a snapshot of the cached entries, so removing each entry as its database is
            // dropped doesn't disturb the loop.
            foreach (var pid in Partitions.Values)
            {
                DropDatabase(pid.Key);
            }
        }

        private void DropDatabase(CounterPartitionKey p)
        {
            using (this.GetPartitionLock(p).Acquire())
            {
                lock (_partitionCreateLock)
                {
                    try
                    {
                        using (var conn = Actions.GetDbConnection())
                        {
                            DropDatabase(p, conn);
                        }
                    }
                    finally
                    {
                        PartitionInfo<CounterPartitionKey> key = null;
                        Partitions.TryRemove(p.PmuId, out key);
                    }
                }
            }
        }

        protected override CounterPartitionKey CreatePartitionKeyFromName(string name)
        {
            return CounterPartitionKey.FromName(name);
        }

        /// <summary>
        /// An uncached PmuId is ignored; the server is not consulted.
        /// </summary>
        public void DestroyPartition(int pmuId)
        {
            PartitionInfo<CounterPartitionKey> key = null;
            if (Partitions.TryGetValue(pmuId, out key))
            {
                DropDatabase(key.Key);
            }
        }
    }
}
