/*
 * Stores measurement blocks in partition databases chosen by device and timestamp. A
 * PartitionRepoHelper maps device and time to partition keys and hands out one cached session per
 * partition. Reads walk the existing partitions, either all of them or only one device's, and run
 * SQL through Dapper on each session's connection; the single-row lookups stop at the first hit.
 * Writes route each block to its partition with creation allowed, and multi-item calls are batched
 * per partition. Operations that would need one table spanning all partitions, such as paging,
 * querying or finding by id, throw instead.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using Obtarel.Core;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.Blocks;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class MeasBlockRepo: IMeasBlockRepo
    {
        private readonly PartitionRepoHelper _repoHelper;

        public MeasBlockRepo(NhSessionWrapper wrapper, IMeasPartitionManager partitionManager)
        {
            _repoHelper = new PartitionRepoHelper(wrapper, partitionManager, null);
        }

        /// <summary>
        /// Used for removals only. Delete handles a null result through ?., so when no session
        /// comes back, no SQL runs.
        /// </summary>
        private IRepositorySession FindSessionForPacket(MeasBlock item)
        {
            var key = _repoHelper.GetPartition(item.PmuId, item.Timestamp, false, false);
            return _repoHelper.GetCachedSession(key);
        }

        private IRepositorySession GetOrCreateSessionForPacket(MeasBlock item)
        {
            // createIfNeeded: true selects the partition that writes for this device and timestamp go to.
            var key = _repoHelper.GetPartition(item.PmuId, item.Timestamp, createIfNeeded: true);
            return _repoHelper.GetCachedSession(key);
        }


        public int Count()
        {
            // A count is available per device through the overload below, but there is none across
            // all devices.
            throw new System.InvalidOperationException("Not valid for PmuPartitioned repos");            
        }

        public int Count(int pmuId)
        {
            // Runs COUNT(*) in every existing partition of the device and adds the results as long
            // before narrowing to int. A device with no partitions gives 0.
            return (int)_repoHelper.GetExistingPartitions(pmuId)
                 .Select(key => _repoHelper.GetCachedSession(key))
                 .Sum(s => s.NhSession.Connection.ExecuteScalar<long>("SELECT COUNT(*) FROM MeasBlock"));
        }

        public void Delete(MeasBlock item)
        {
            // MeasBlock has no NHibernate mapping; like the reads, the delete is plain SQL, here on
            // the one partition the block's device and time select, for the fields Equals compares.
            FindSessionForPacket(item)?.NhSession.Connection.Execute(
                "DELETE FROM MeasBlock WHERE Timestamp = @Timestamp AND QuantityCode = @QuantityCode AND Flags = @Flags", item);
        }

        public MeasBlock Find(object id)
        {
            throw new System.NotSupportedException();
        }

        public IEnumerable<MeasBlock> FindAll()
        {
            throw new System.NotSupportedException();
        }

        public IEnumerable<MeasBlock> FindAll(int pmuId)
        {
            // This is an iterator: partitions are looked up and queried only as the caller
            // enumerates. Rows come partition by partition, in the order GetExistingPartitions
            // yields them.
            foreach (var result in _repoHelper.GetExistingPartitions(pmuId)
                .Select(key => _repoHelper.GetCachedSession(key)))
            {
                foreach (var meas in result.NhSession.Connection.Query<MeasBlock>("SELECT * FROM MeasBlock"))
                {
                    yield return meas;
                }
            }
        }

        public MeasBlock FirstOrDefault()
        {
            // Returns a row from the first partition, in the helper's order, whose table has any
            // row. The query has no ORDER BY, so the row is not picked by time. Returns null when
            // every partition is empty or none exist.
            foreach (var result in _repoHelper.GetExistingPartitions()
                .Select(key => _repoHelper.GetCachedSession(key)))
            {
                {
                    var res = result.NhSession.Connection.QueryFirstOrDefault<MeasBlock>("SELECT * FROM MeasBlock LIMIT 1");
                    if (res!=null)
                    return res;
                    
                }
            }
            return null;
        }

        public MeasBlock FirstOrDefault(int pmuId)
        {
            // Same search as above, limited to the partitions of one device.
            foreach (var result in _repoHelper.GetExistingPartitions(pmuId)
                .Select(key => _repoHelper.GetCachedSession(key)))
            {
                {
                    var res = result.NhSession.Connection.QueryFirstOrDefault<MeasBlock>("SELECT * FROM MeasBlock LIMIT 1");
                    if (res != null)
                        return res;
                    
                }
            }
            return null;
        }

        public ResultPage<MeasBlock> GetPage(int start, int count)
        {
            throw new System.NotSupportedException();
        }

        public ResultPage<MeasBlock> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
        {
            throw new System.NotSupportedException();
        }

        public MeasBlock LastOrDefault()
        {
            // Partitions are tried from the newest DateTag down, and the first non-empty one
            // supplies its row with the highest Timestamp. For example, with DateTags 3 (empty), 2
            // and 1, the result is the latest row of partition 2, and partition 1 is never
            // queried.
            foreach (var result in _repoHelper.GetExistingPartitions().OrderByDescending(k=>k.Key.DateTag)
                .Select(key => _repoHelper.GetCachedSession(key)))
            {
                {
                    var res = result.NhSession.Connection.QueryFirstOrDefault<MeasBlock>("SELECT * FROM MeasBlock ORDER BY Timestamp DESC LIMIT 1");
                    if (res != null)
                        return res;

                }
            }
            return null;
        }

        public MeasBlock LastOrDefault(int pmuId)
        {
            // Same search as above, limited to the partitions of one device.
            foreach (var result in _repoHelper.GetExistingPartitions(pmuId).OrderByDescending(k => k.Key.DateTag)
                .Select(key => _repoHelper.GetCachedSession(key)))
            {
                {
                    var res = result.NhSession.Connection.QueryFirstOrDefault<MeasBlock>("SELECT * FROM MeasBlock ORDER BY Timestamp DESC LIMIT 1");
                    if (res != null)
                        return res;
                }
            }
            return null;
        }

        public IQueryable<MeasBlock> Query()
        {
            throw new System.NotSupportedException();
        }

        public void Save(MeasBlock item)
        {
            // The partition is created if needed before saving, so a block for a device or time
            // period without a partition still gets stored.
            GetOrCreateSessionForPacket(item).Save(item);
        }

        public void SaveOrUpdate(MeasBlock item)
        {
            GetOrCreateSessionForPacket(item).SaveOrUpdate(item);
        }

        public void SaveMultiple(IEnumerable<MeasBlock> items)
        {
            // Items are grouped by partition key, so each partition's session gets one batch.
            // createIfNeeded: true routes them the same way single saves are routed.
            foreach (var grp in items.GroupBy(mp => _repoHelper.PartitionManager.KeyManager.GetKey(mp.PmuId, mp.Timestamp, createIfNeeded: true)))
            {
                // GroupBy computes each item's key once. Each group key is then resolved to its
                // partition, whose cached session takes the whole group in a single SaveMultiple
                // call. An empty input touches no partition.
                var partition = _repoHelper.PartitionManager.GetPartition(grp.Key);
                var session = _repoHelper.GetCachedSession(partition);
                session.SaveMultiple(grp);
            }
        }

        public void SaveMultiple(int pmuId, IEnumerable<MeasBlock> items)
        {
            // Keys come from each item's own PmuId and Timestamp, so routing matches the overload
            // above.
            foreach (var grp in items.GroupBy(mp => _repoHelper.PartitionManager.KeyManager.GetKey(mp.PmuId, mp.Timestamp, createIfNeeded: true)))
            {
                var partition = _repoHelper.PartitionManager.GetPartition(grp.Key);
                var session = _repoHelper.GetCachedSession(partition);
                session.SaveMultiple(grp);
            }
        }

        public void Update(MeasBlock item)
        {
            // Uses the same routing as Save, so the update goes to the partition a save of this
            // block would use.
            GetOrCreateSessionForPacket(item).Update(item);
        }

        public void UpdateMultiple(IEnumerable<MeasBlock> items)
        {
            // Makes one UpdateMultiple call per partition, grouped the same way as SaveMultiple.
            foreach (var grp in items.GroupBy(mp => _repoHelper.PartitionManager.KeyManager.GetKey(mp.PmuId, mp.Timestamp, createIfNeeded: true)))
            {
                var partition = _repoHelper.PartitionManager.GetPartition(grp.Key);
                var session = _repoHelper.GetCachedSession(partition);
                session.UpdateMultiple(grp);
            }
        }

        public void UpdateMultiple(int pmuId, IEnumerable<MeasBlock> items)
        {
            // Like the SaveMultiple overload, this routes by each item's own PmuId and Timestamp.
            foreach(var grp in items.GroupBy(mp=>_repoHelper.PartitionManager.KeyManager.GetKey(mp.PmuId, mp.Timestamp, createIfNeeded: true)))
            {
                var partition = _repoHelper.PartitionManager.GetPartition(grp.Key);
                var session = _repoHelper.GetCachedSession(partition);
                session.UpdateMultiple(grp);
            }
        }
    }
}
