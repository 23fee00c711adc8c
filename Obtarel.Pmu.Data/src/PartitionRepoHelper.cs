/*
 * Maps PMU device ids and tick timestamps or ranges to time partitions, then gets NHibernate
 * repository sessions for those partitions. Each lookup goes from the key manager (keys), to the
 * partition manager (partition info), to the session wrapper (a session). A default partition
 * predicate, given at construction, filters every path. A per-call predicate can narrow it but not
 * widen it, because GetCachedSession re-checks the default. Missing or rejected partitions become
 * nulls that NonNull strips, so callers receive only sessions that were actually obtained.
 */
using System.Data;
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Partitioning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Data {
    class PartitionRepoHelper {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PartitionRepoHelper));
        private readonly NhSessionWrapper _sessionWrapper;
        private readonly IMeasPartitionManager _partitionManager;
        /// <summary>
        /// Never null after construction, because a null argument becomes an accept-all predicate.
        /// It is applied in GetPartition, in both session getters and in the existing-partition
        /// listings.
        /// </summary>
        private readonly Func<PartitionInfo<PmuTimePartitionKey>, bool> _defaultPartitionPredicate;

        public NhSessionWrapper SessionWrapper {
            get { return _sessionWrapper; }
        }

        public IMeasPartitionManager PartitionManager {
            get { return _partitionManager; }
        }

        public PartitionRepoHelper(NhSessionWrapper sessionWrapper, IMeasPartitionManager partitionManager, Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            _sessionWrapper = sessionWrapper;
            _partitionManager = partitionManager;
            partitionPredicate = partitionPredicate ?? (k => true);
            _defaultPartitionPredicate = partitionPredicate;
        }

        /// <summary>
        /// For Time partitions, returns a reused session from the wrapper. A null key, or one the
        /// default predicate rejects, gives null, which the range methods drop. Any other partition
        /// type throws NotImplementedException.
        /// </summary>
        public IRepositorySession GetCachedSession(PartitionInfo<PmuTimePartitionKey> key) {
            if ( key == null ) return null;
            if ( !_defaultPartitionPredicate(key) ) return null;

            if ( key.Type == PartitionType.Time )
                return _sessionWrapper.GetCachedSessionForPartition(key.Key, _partitionManager);
            throw new NotImplementedException(string.Format("Cannot create session for {0}", key.Type));
        }

        /// <summary>
        /// Makes the same checks as GetCachedSession, but asks the wrapper for a new session rather
        /// than a cached one.
        /// </summary>
        public IRepositorySession GetNewSession(PartitionInfo<PmuTimePartitionKey> key) {
            if ( key == null ) return null;
            if ( !_defaultPartitionPredicate(key) ) return null;

            if ( key.Type == PartitionType.Time )
                return _sessionWrapper.GetNewSessionForPartition(key.Key, _partitionManager);
            throw new NotImplementedException(string.Format("Cannot create session for {0}", key.Type));
        }

        /// <summary>
        /// Delegates without a predicate, so the default predicate applies.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForRange(int pmuId, Range<long> timeRange, bool stateless = false) {
            return GetSessionsForRange(pmuId, timeRange.Start, timeRange.End, stateless);
        }

        /// <summary>
        /// Resolves each timestamp to its partition without creating keys and drops unknown or
        /// rejected partitions. Distinct lets several timestamps in one partition request its
        /// session once, as far as PartitionInfo equality matches them. Sessions are fetched only
        /// as the caller enumerates.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForTimestamps(int pmuId, IEnumerable<long> timestamps, bool stateless = false) {
            return
                timestamps.
                    Select(t => GetPartition(pmuId, t, false, stateless)).
                    NonNull().
                    Where(_defaultPartitionPredicate).
                    Distinct().
                    Select(GetCachedSession).
                    NonNull();
        }

        /// <summary>
        /// createIfNeeded and stateless go unchanged to the key manager. Returns null when the
        /// manager has no partition for the key or the default predicate rejects it.
        /// </summary>
        public PartitionInfo<PmuTimePartitionKey> GetPartition(int pmuId, long ticks, bool createIfNeeded = false,
                                                               bool stateless = false) {
            var key = PartitionManager.KeyManager.GetKey(pmuId, ticks, createIfNeeded, stateless);
            var partition = PartitionManager.GetPartition(key);
            if ( partition == null || !_defaultPartitionPredicate(partition) ) return null;
            return partition;
        }

        public IEnumerable<IRepositorySession> GetSessionsForRangeDescending(int pmuId, Range<long> timeRange,
                                                                             bool stateless = false, Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;
            return GetSessionsForRangeDescending(pmuId, timeRange.Start, timeRange.End, stateless, partitionPredicate);
        }

        /// <summary>
        /// Takes the key manager's keys for the tick range, re-keys each with the stateless flag,
        /// and keeps only partitions that exist and pass the predicate. The Select steps are lazy,
        /// so sessions are requested only as the caller enumerates, and again on every new
        /// enumeration.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForRange(int pmuId, long startTicks, long endTicks,
                                                                   bool stateless = false,
                                                                   Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;
            return
                _partitionManager.KeyManager.GetKeys(pmuId, Range.Create(startTicks, endTicks))
                    .Select(key => key.Stateless(stateless))
                    .Select(key => _partitionManager.GetPartition(key))
                    .NonNull()
                    .Where(partitionPredicate)
                    .Select(part => GetCachedSession(part))
                    .NonNull();
        }

        /// <summary>
        /// Differs from the ascending overload only by passing true to GetKeys, which sets the
        /// order in which keys, and so sessions, come back.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForRangeDescending(int pmuId, long startTicks, long endTicks,
                                                                             bool stateless = false, Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;
            return
                _partitionManager.KeyManager.GetKeys(pmuId, Range.Create(startTicks, endTicks), true)
                    .Select(key => key.Stateless(stateless))
                    .Select(key => _partitionManager.GetPartition(key))
                    .NonNull()
                    .Where(partitionPredicate)
                    .Select(key => GetCachedSession(key))
                    .NonNull();
        }

        /// <summary>
        /// Does one lookup per device at the same instant. Keys are fetched without creation, and
        /// the stateless flag is applied afterward through Stateless rather than passed to GetKey.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForDevices(IEnumerable<int> devices, long time,
                                                                     bool stateless = false,
                                                                     Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;
            return
                devices
                    .Select(id => _partitionManager.KeyManager.GetKey(id, time, false))
                    .Select(key => key.Stateless(stateless))
                    .Select(key => _partitionManager.GetPartition(key))
                    .NonNull()
                    .Where(partitionPredicate)
                    .Select(key => GetCachedSession(key))
                    .NonNull();
        }

        /// <summary>
        /// No device id is given, so the result holds sessions for whatever partitions the manager
        /// returns for the range. Each partition is re-keyed with the stateless flag before the
        /// predicate runs.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForRange(Range<long> timeRange, bool stateless = false,
                                                                   Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;

            return
                _partitionManager.GetPartitionsForTimeRange(timeRange).
                    Select(p => p.ChangeKey(p.Key.Stateless(stateless))).NonNull().
                    Where(partitionPredicate).
                    Select(p => GetCachedSession(p)).
                    NonNull();
        }

        /// <summary>
        /// Uses a one-point range such as (t, t), which asks the manager for the partitions at the
        /// single instant reportedTicks, across all devices.
        /// </summary>
        public IEnumerable<IRepositorySession> GetSessionsForTime(long reportedTicks, bool stateless = false,
                                                                  Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;

            return
                _partitionManager.GetPartitionsForTimeRange(new Range<long>(reportedTicks, reportedTicks)).
                    Select(p => p.ChangeKey(p.Key.Stateless(stateless))).NonNull().
                    Where(partitionPredicate).
                    Select(p => GetCachedSession(p)).
                    NonNull();
        }

        /// <summary>
        /// Runs an EXISTS query on the session's own connection against the table named by T's type
        /// name. The scalar is 1 when that table holds at least one row. Any failure is logged and
        /// reported as false, so callers treat a partition they cannot read like an empty one.
        /// </summary>
        private bool ContainsAtLeastOnePacket<T>(IRepositorySession session) {
            try {
                using ( IDbCommand command = session.NhSession.Connection.CreateCommand() ) {
                    string tableName = typeof(T).Name;

                    command.CommandText =
                        string.Format("SELECT CASE WHEN EXISTS(SELECT 1 FROM {0}) THEN 1 ELSE 0 END AS IsEmpty", tableName);
                    command.CommandTimeout = 120;
                    var val = command.ExecuteScalar();

                    // A null result or 0 means the table is empty. The cast expects the provider
                    // to return an int for the CASE value.
                    return val != null && (int)val != 0;
                }
            }
            catch ( Exception ex ) {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Tries the device's last partition first. If that one is rejected, gives no session or is
        /// empty, it scans the device's partitions and returns the first session whose T table has
        /// a row. Each session found empty is disposed before moving on, and null means none
        /// qualified.
        /// </summary>
        public IRepositorySession GetLastNonEmptySessionForDevice<T>(int pmuId, bool stateless = false,
                                                                     Func<PartitionInfo<PmuTimePartitionKey>, bool> partitionPredicate = null) {
            partitionPredicate = partitionPredicate ?? _defaultPartitionPredicate;
            var lastPartition = _partitionManager.GetLastPartition(pmuId);
            if ( lastPartition == null )
                return null;
            var lastKeyed = lastPartition.ChangeKey(lastPartition.Key.Stateless(stateless));
            IRepositorySession session = partitionPredicate(lastKeyed) ? GetCachedSession(lastKeyed) : null;
            if ( !ContainsAtLeastOnePacket<T>(session) ) {
                if ( session != null ) session.Dispose();
                session = null;
            } else {
                return session;
            }

            var partitions = _partitionManager.GetPartitionsForDevice(pmuId);
            if ( partitions.Length == 0 ) return null;
            // Walks from the last array element to the first, so later entries are checked before
            // earlier ones.
            for ( int i = partitions.Length - 1; i >= 0; i-- ) {
                var partition = partitions[i];
                partition = partition.ChangeKey(partition.Key.Stateless(stateless));
                // The fast path above and this loop both apply the caller's predicate.
                if ( !partitionPredicate(partition) ) continue;
                session = GetCachedSession(partition);
                if ( session != null ) {
                    if ( ContainsAtLeastOnePacket<T>(session) ) {
                        return session;
                    }
                    session.Dispose();
                    session = null;
                }
            }
            if ( session != null ) session.Dispose();
            return null;
        }

        /// <summary>
        /// Yields one lazy session sequence per device, in device order, each built by
        /// GetSessionsForRange with the default predicate.
        /// </summary>
        private IEnumerable<IEnumerable<IRepositorySession>> GetSessionsForDevicesAndTimeRange(IEnumerable<int> devices,
                                                                                               Range<long> timeRange,
                                                                                               bool stateless = false) {
            return devices.Select(id => GetSessionsForRange(id, timeRange, stateless));
        }

        /// <summary>
        /// Returns every partition the manager reports, filtered only by the default predicate.
        /// </summary>
        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetExistingPartitions() {
            return _partitionManager.GetAllPartitions().Where(_defaultPartitionPredicate);
        }

        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetExistingPartitions(int pmuId) {
            return _partitionManager.GetPartitionsForDevice(pmuId).Where(_defaultPartitionPredicate);
        }

        /// <summary>
        /// Unlike GetPartition, applies no predicate and returns the key itself, passing
        /// createIfNeeded and stateless straight through.
        /// </summary>
        public PmuTimePartitionKey GetKey(int pmuId, long timestamp, bool createIfNeeded, bool stateless = false) {
            return _partitionManager.KeyManager.GetKey(pmuId, timestamp, createIfNeeded, stateless);
        }
    }
}
