/*
 * Stores aggregates across time partitions rather than in one table, and each partition has its
 * own cached session. A PartitionRepoHelper maps a device id and a tick timestamp to a partition
 * key and its session. Writes may create the partition, while reads and deletes only look up
 * existing ones and skip when no session comes back. Bulk writes group items by partition key, so
 * each partition's session gets one batch. Reads that span partitions are lazy iterators, so
 * nothing is queried until the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Linq;
using LinqKit;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    /// <inheritdoc />
    internal class AggregateRepo : IAggregateRepo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AggregateRepo));

        private readonly PartitionRepoHelper _partitionHelper;

        private readonly IRepositorySession _session;
        private readonly NhSessionWrapper _sessionWrapper;

        protected IRepositorySession Session
        {
            get { return _session; }
        }

        protected NhSessionWrapper SessionWrapper
        {
            get { return _sessionWrapper; }
        }

        public AggregateRepo(NhSessionWrapper nhRepo, IMeasPartitionManager partitionManager)
        {
            _sessionWrapper = nhRepo;
            _session = nhRepo.CommonSession;
            // The common session is used only by Query(); every other operation goes through the
            // partition sessions that the helper returns.
            _partitionHelper = new PartitionRepoHelper(nhRepo, partitionManager);
        }

        #region Helpers

        private IRepositorySession FindSessionForItem(Aggregate item)
        {
            // Passes false as the third argument, which is the only difference from
            // GetOrCreateSessionForItem. A missing partition can yield a null session, which the
            // callers check.
            var key = _partitionHelper.GetPartition(item.DeviceId, item.Timestamp, false, false);
            return _partitionHelper.GetCachedSession(key);
        }

        private IRepositorySession GetOrCreateSessionForItem(Aggregate item)
        {
            var key = _partitionHelper.GetPartition(item.DeviceId, item.Timestamp, true, false);
            return _partitionHelper.GetCachedSession(key);
        }

        #endregion

        #region Default methods

        public Aggregate Find(object id)
        {
            // An id alone cannot pick a partition, because ids repeat between devices, so lookup
            // by id is refused.
            throw new InvalidOperationException("ID for measurement packets is ambiguous between multiple pmu devices");
        }

        public IEnumerable<Aggregate> FindAll()
        {
            // Partitions are walked in the order the helper lists them, and any partition without
            // a cached session is skipped.
            foreach (var partition in _partitionHelper.GetExistingPartitions())
            {
                var session = _partitionHelper.GetCachedSession(partition);
                if (session == null) continue;
                foreach (var aggregate in session.FindAll<Aggregate>())
                    yield return aggregate;
            }
        }

        public Aggregate FirstOrDefault()
        {
            // assuming that partioning is by TIME (not DEVICE), that beginning of the list will be for the
            // data with oldest Timestamp
            var first = _partitionHelper.GetExistingPartitions().FirstOrDefault();
            if (first == null)
                return null;

            var session = _partitionHelper.GetCachedSession(first);
            return session?.Query<Aggregate>().FirstOrDefault();
        }

        public Aggregate LastOrDefault()
        {
            // Relies on the same time ordering of partitions as FirstOrDefault, but takes the last
            // partition.
            var last = _partitionHelper.GetExistingPartitions().LastOrDefault();
            if (last == null)
                return null;

            var session = _partitionHelper.GetCachedSession(last);
            return session?.Query<Aggregate>().OrderByDescending(a => a.Timestamp).FirstOrDefault();
        }

        public void Save(Aggregate item)
        {
            var session = GetOrCreateSessionForItem(item);
            session.Save(item);
        }

        public void SaveOrUpdate(Aggregate item)
        {
            var session = GetOrCreateSessionForItem(item);
            session.SaveOrUpdate(item);
        }

        public void SaveMultiple(IEnumerable<Aggregate> items)
        {
            // Grouping by the key with the third argument true makes items for the same partition
            // share one SaveMultiple call. A group whose session comes back null is dropped
            // without error.
            foreach (var group in items.GroupBy(i => _partitionHelper.GetKey(i.DeviceId, i.Timestamp, true, false)))
            {
                var part = (PartitionInfo<PmuTimePartitionKey>) _partitionHelper.PartitionManager.GetPartition(group.Key);

                var session = _partitionHelper.GetCachedSession(part);
                session?.SaveMultiple(group);
            }
        }

        public void Update(Aggregate item)
        {
            var session = GetOrCreateSessionForItem(item);
            session.Update(item);
        }

        public void UpdateMultiple(IEnumerable<Aggregate> items)
        {
            // Uses the same grouping as SaveMultiple, and groups without a session are skipped in
            // the same way.
            foreach (var group in items.GroupBy(i => _partitionHelper.GetKey(i.DeviceId, i.Timestamp, true, false)))
            {
                var part = (PartitionInfo<PmuTimePartitionKey>) _partitionHelper.PartitionManager.GetPartition(group.Key);

                var session = _partitionHelper.GetCachedSession(part);
                session?.UpdateMultiple(group);
            }
        }

        #endregion

        #region Custom

        /// <summary>
        /// Get page with Start and Count
        /// </summary>
        public ResultPage<Aggregate> GetPage(int start, int count)
        {
            throw new NotImplementedException("GetPage is not implemented for " + typeof(AggregateRepo));
        }

        public ResultPage<Aggregate> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            throw new NotImplementedException("GetPageSorted is not implemented for " + typeof(AggregateRepo));
        }

        public int Count()
        {
            throw new NotImplementedException("Count is not implemented for " + typeof(AggregateRepo));
        }

        public void Delete(Aggregate item)
        {
            // Deleting never creates a partition; when there is no session the call does nothing.
            var session = FindSessionForItem(item);
            session?.Delete(item);
        }

        public IEnumerable<Aggregate> FindByPmuTimestamp(int pmuId, DateTime dateTime)
        {
            // Only one partition is searched, and only exact tick matches are returned. An empty
            // sequence comes back when that partition has no session.
            var ticks = dateTime.Ticks;
            var key = _partitionHelper.GetPartition(pmuId, dateTime.Ticks, false, false);
            var session = _partitionHelper.GetCachedSession(key);

            return session?.Query<Aggregate>().Where(a => a.Timestamp == ticks) ?? Enumerable.Empty<Aggregate>();
        }

        public IEnumerable<Aggregate> FindByPmuTimerange(int pmuId, Range<long> range, IEnumerable<HarmValueDefinition> defs)
        {
            long start = range.Start;
            long end = range.End;

            // Definitions are grouped by quantity and phase, so each pair adds one OR clause to
            // the value filter.
            IEnumerable<IGrouping<Tuple<QuantityType, int>, HarmValueDefinition>> hvds =
                defs.GroupBy(d => Tuple.Create(d.Quantity, d.PhaseNumber));

            // Starting from False means an empty defs list matches no rows, because each group
            // only ORs in a clause.
            var valueListPredicate = PredicateBuilder.False<Aggregate>();

            foreach (var hvd in hvds)
            {
                var quantity = hvd.Key.Item1;
                int phaseNo = hvd.Key.Item2;
                // For harmonic quantities the clause also limits HarmNo to the listed harmonic
                // numbers. For example, a harmonic quantity Q on phase 1 with harmonics 3 and 5
                // gives Quantity = Q, PhaseNo = 1 and HarmNo in {3, 5}. A non-harmonic quantity
                // matches any HarmNo.
                if (quantity.IsQuantityHarmonic())
                {
                    var harms = hvd.Select(x => x.HarmonicNumber).ToList();
                    valueListPredicate = valueListPredicate.Or(a =>
                        (int) a.Quantity == (int) quantity
                        && a.PhaseNo == phaseNo
                        && harms.Contains((int) a.HarmNo));
                }
                else
                {
                    valueListPredicate = valueListPredicate.Or(a =>
                        (int) a.Quantity == (int) quantity
                        && a.PhaseNo == phaseNo);
                }
            }

            // Both ends of the range are inclusive, and the value filter is ANDed with the time
            // bounds.
            var queryBuilder = PredicateBuilder.True<Aggregate>()
                .And(a => a.Timestamp >= start)
                .And(a => a.Timestamp <= end)
                .And(valueListPredicate);

            // Each partition session is queried in turn and its rows are sorted by Timestamp. The
            // combined output is in time order only as far as the sessions come back in time
            // order.
            var sessions = _partitionHelper.GetSessionsForRange(pmuId, range, false);
            foreach (var session in sessions)
            {
                foreach (var aggregate in session.Query<Aggregate>().Where(queryBuilder).OrderBy(a => a.Timestamp))
                    yield return aggregate;
            }
        }

        public Aggregate LastOrDefault(int id)
        {
            // Uses the device's last partition and returns the row with the highest Timestamp.
            // Returns null when there is no partition or no session.
            var part = (PartitionInfo<PmuTimePartitionKey>) _partitionHelper.PartitionManager.GetLastPartition(id);
            if (part == null)
                return null;

            var session = _partitionHelper.GetCachedSession(part);
            if (session == null)
                return null;

            return session.Query<Aggregate>().OrderByDescending(a => a.Timestamp).FirstOrDefault();
        }

        #endregion

        #region Query

        /// <summary>
        /// Queries the common session, not any partition session.
        /// </summary>
        public virtual System.Linq.IQueryable<Aggregate> Query()
        {
            return _session.Query<Aggregate>();
        }

        #endregion
    }
}
