/*
 * Stores mode cache blocks in per-device time partitions, each reached through its own repository
 * session from a PartitionRepoHelper built over the shared session wrapper. Every operation takes
 * or floors a block's base timestamp, maps device id and timestamp to a partition, and then runs
 * the query or write in that partition's cached session. Read and delete paths look up partitions
 * without creating them, and return null or do nothing when none exists. Save, update and
 * get-or-create paths ask for the partition to be created if needed. Blocks read back get their
 * PmuId set from the caller or the partition key, so later writes route to the same partition.
 */
using log4net;
using NHibernate.Linq;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class ModeCacheBlockRepo : Obtarel.Pmu.Entities.RepoInterfaces.IModeCacheBlockRepo, IRepo<ModeCacheBlock>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ModeCacheBlockRepo));

        private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(ModeCacheBlockRepo));

        /// <summary>
        /// Resolves partitions from a device id and a timestamp and hands out one cached session
        /// per partition; every data operation below goes through it.
        /// </summary>
        private readonly PartitionRepoHelper _partitionHelper;
        private readonly NhSessionWrapper _sessionWrapper;

        protected NhSessionWrapper SessionWrapper => _sessionWrapper;

        public ModeCacheBlockRepo(NhSessionWrapper nhRepo, IMeasPartitionManager partitionManager)
        {
            _sessionWrapper = nhRepo;

            _partitionHelper = new PartitionRepoHelper(nhRepo, partitionManager);
        }

        /// <summary>
        /// This is a read-only lookup: the partition is not created, so a timestamp with no
        /// partition yields a null session and callers treat that as nothing stored.
        /// </summary>
        private IRepositorySession FindSessionForItem(int pmuId, long baseTimestamp)
        {
            var partition = _partitionHelper.GetPartition(pmuId, baseTimestamp);

            return _partitionHelper.GetCachedSession(partition);
        }

        /// <summary>
        /// This is the write-side lookup, which asks the helper to create a missing partition;
        /// callers still check for a null session and then return null or skip the write.
        /// </summary>
        private IRepositorySession GetOrCreateSessionForItem(int pmuId, long baseTimestamp)
        {
            var partition = _partitionHelper.GetPartition(pmuId, baseTimestamp, createIfNeeded: true);

            return _partitionHelper.GetCachedSession(partition);
        }

        public ModeCacheBlock Find(int pmuId, long baseTimestamp, long quantityCode, long settingsId)
        {
            // Flooring to the block interval lets any moment inside a block find that block's row,
            // the same way GetOrCreate builds BaseTimestamp.
            baseTimestamp = baseTimestamp.FloorToInterval(ModeCacheBlock.Interval);

            var session = FindSessionForItem(pmuId, baseTimestamp);

            if(session == null)
                return null;

            return session.Query<ModeCacheBlock>()
                .Where(c => c.BaseTimestamp == baseTimestamp 
                            && c.QuantityCode == quantityCode 
                            && c.SettingsId == settingsId)
                .FirstOrDefault();
        }

        public ModeCacheBlock GetOrCreate(ModeCacheKey key)
        {
            var baseTimestamp = key.Timestamp.FloorToInterval(ModeCacheBlock.Interval);
            var session = GetOrCreateSessionForItem(key.PmuId, baseTimestamp);

            if(session == null)
                return null;

            // The post-decrement gives exactly two passes (2 > 0, then 1 > 0). If the first insert
            // throws, the second pass queries again and can find the row another writer inserted.
            // If the second pass also fails, the method returns null.
            int retryCount = 2;
            while(retryCount-- > 0)
            {
                ModeCacheBlock entity = session.Query<ModeCacheBlock>()
                    .Where(c => c.BaseTimestamp == baseTimestamp &&
                                c.QuantityCode == key.Quantity &&
                                c.SettingsId == key.EstimationSettingsId)
                    .FirstOrDefault();

                if(entity == null)
                {
                    entity = new ModeCacheBlock
                    {
                        BaseTimestamp = baseTimestamp,
                        PmuId = key.PmuId,
                        QuantityCode = key.Quantity,
                        SettingsId = key.EstimationSettingsId
                    };

                    // A failed save is only logged, not rethrown, so the loop can re-read the row.
                    try
                    {
                        session.Save(entity);
                        return entity;
                    }
                    catch(Exception e) // cache block was already inserted by parallel process
                    {
                        Log.Error(e);
                    }
                }
                else
                {
                    entity.PmuId = key.PmuId; // Make sure we will write updates to the same instance we received
                    // otherwise we can get an exception: existing session already contains another instance of this 'transient' entity
                    return entity;
                }
            }

            return null;
        }

        public void Save(ModeCacheKey key, ModeCacheBlock data)
        {
            // The key timestamp is compared with BaseTimestamp as it is, without flooring, so a
            // key whose timestamp lies inside an interval but not at its start throws. Only
            // timestamp and quantity are checked, not PmuId or settings id.
            if(key.Timestamp != data.BaseTimestamp || key.Quantity != data.QuantityCode)
                throw new ArgumentException($"Key/Data mismatch {key.Timestamp}-{data.BaseTimestamp}, {key.Quantity}-{data.QuantityCode}");

            Save(data);
        }

        public void SaveOrUpdate(ModeCacheKey key, ModeCacheBlock data)
        {
            if(key.Timestamp != data.BaseTimestamp || key.Quantity != data.QuantityCode)
                throw new ArgumentException($"Key/Data mismatch {key.Timestamp}-{data.BaseTimestamp}, {key.Quantity}-{data.QuantityCode}");

            SaveOrUpdate(data);
        }

        /// <summary>
        /// Walks every existing partition of the device and yields results lazily, so sessions are resolved while
        /// the caller enumerates; PmuId is stamped from the argument on each block.
        /// </summary>
        public IEnumerable<ModeCacheBlock> FindAll(int pmuId)
        {
            foreach(PartitionInfo<PmuTimePartitionKey> entry in _partitionHelper.GetExistingPartitions().Where(p => p.Key.PmuId == pmuId))
            {
                var session = _partitionHelper.GetCachedSession(entry);

                // A partition with no cached session is skipped, and enumeration goes on with the
                // next one.
                if(session == null)
                    continue;

                foreach(ModeCacheBlock e in session.FindAll<ModeCacheBlock>())
                {
                    e.PmuId = pmuId;
                    yield return e;
                }
            }
        }

        public ModeCacheBlock FirstOrDefault(int pmuId)
        {
            // Takes the device's first partition in the order the helper returns them, and the PmuId comes
            // from that partition's key.
            PartitionInfo<PmuTimePartitionKey> entry = _partitionHelper.GetExistingPartitions().FirstOrDefault(p => p.Key.PmuId == pmuId);

            if(entry == null)
                return null;

            var session = _partitionHelper.GetCachedSession(entry);

            if(session == null)
                return null;

            // There is no ordering here, so which block comes back depends on the order the query
            // provider yields.
            var item = session.Query<ModeCacheBlock>().FirstOrDefault();

            if(item != null)
                item.PmuId = entry.Key.PmuId;

            return item;
        }

        public ModeCacheBlock LastOrDefault(int pmuId)
        {
            // Mirrors FirstOrDefault using the device's last partition; the row order within that partition
            // is whatever the query provider yields.
            PartitionInfo<PmuTimePartitionKey> entry = _partitionHelper.GetExistingPartitions().LastOrDefault(p => p.Key.PmuId == pmuId);

            if(entry == null)
                return null;

            var session = _partitionHelper.GetCachedSession(entry);

            if(session == null)
                return null;

            var item = session.Query<ModeCacheBlock>().LastOrDefault();

            if(item != null)
                item.PmuId = entry.Key.PmuId;

            return item;
        }

        public void Save(ModeCacheBlock item)
        {
            // Routing uses the block's own PmuId and BaseTimestamp. A block must carry its PmuId
            // to land in its own partition, which is why FindAll, FirstOrDefault, LastOrDefault
            // and GetOrCreate set it on the blocks they return.
            var session = GetOrCreateSessionForItem(item.PmuId, item.BaseTimestamp);

            if(session == null)
                return;

            session.Save(item);
        }

        public void SaveOrUpdate(ModeCacheBlock item)
        {
            var session = GetOrCreateSessionForItem(item.PmuId, item.BaseTimestamp);

            if(session == null)
                return;

            session.SaveOrUpdate(item);
        }

        public void SaveMultiple(IEnumerable<ModeCacheBlock> items)
        {
            // Group items by partitions and save in each partition
            IGrouping<PmuTimePartitionKey, ModeCacheBlock>[] itemGroups = items.GroupBy(i => _partitionHelper.GetKey(i.PmuId, i.BaseTimestamp, createIfNeeded: true)).ToArray();

            // ToArray above materializes the groups, so every partition key is computed, and any
            // missing partition created, before the first write. Each group then goes to its
            // partition's session in one SaveMultiple call, and a null session drops that group
            // silently.
            foreach(IGrouping<PmuTimePartitionKey, ModeCacheBlock> itemGroup in itemGroups)
            {
                PartitionInfo<PmuTimePartitionKey> partition = _partitionHelper.PartitionManager.GetPartition(itemGroup.Key);

                var session = _partitionHelper.GetCachedSession(partition);

                session?.SaveMultiple(itemGroup);
            }
        }

        public void Update(ModeCacheBlock item)
        {
            var session = GetOrCreateSessionForItem(item.PmuId, item.BaseTimestamp);

            if(session == null)
                return;

            session.Update(item);
        }

        public void UpdateMultiple(IEnumerable<ModeCacheBlock> items)
        {
            // Group items by partitions and save in each partition
            IGrouping<PmuTimePartitionKey, ModeCacheBlock>[] itemGroups = items.GroupBy(i =>
                _partitionHelper.GetKey(i.PmuId, i.BaseTimestamp, createIfNeeded: true)).ToArray();

            // Grouping uses createIfNeeded as SaveMultiple does, so updating blocks whose
            // partition is missing creates that partition first; a null session skips the group.
            foreach(IGrouping<PmuTimePartitionKey, ModeCacheBlock> itemGroup in itemGroups)
            {
                PartitionInfo<PmuTimePartitionKey> partition = _partitionHelper.PartitionManager.GetPartition(itemGroup.Key);

                var session = _partitionHelper.GetCachedSession(partition);

                if(session != null)
                    session.UpdateMultiple(itemGroup);
            }
        }

        public void Delete(ModeCacheBlock item)
        {
            // Delete uses the non-creating lookup, so deleting a block with no partition does
            // nothing and creates no empty partition.
            var session = FindSessionForItem(item.PmuId, item.BaseTimestamp);

            if(session == null)
                return;

            session.Delete(item);
        }

        public IQueryable<ModeCacheBlock> Query()
        {
            throw new NotImplementedException($"{nameof(Query)} is not implemented for {typeof(ModeCacheBlockRepo)}");
        }

        public ResultPage<ModeCacheBlock> GetPage(int start, int count)
        {
            throw new NotImplementedException($"{nameof(GetPage)} is not implemented for {typeof(ModeCacheBlockRepo)}");
        }

        public ResultPage<ModeCacheBlock> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            throw new NotImplementedException($"{nameof(GetPageSorted)} is not implemented for {typeof(ModeCacheBlockRepo)}");
        }

        public ModeCacheBlock Find(object id)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ModeCacheBlock> FindAll()
        {
            throw new NotImplementedException();
        }

        public ModeCacheBlock FirstOrDefault()
        {
            throw new NotImplementedException();
        }

        public ModeCacheBlock LastOrDefault()
        {
            throw new NotImplementedException();
        }

        public int Count()
        {
            throw new NotImplementedException();
        }
    }
}
