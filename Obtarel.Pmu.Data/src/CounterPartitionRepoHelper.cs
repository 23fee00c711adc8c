/*
 * Gives callers a counter partition's cached repository session from its key alone, by pairing one
 * NHibernate session wrapper with one counter partition manager. Both are fixed at construction,
 * and the manager is also exposed for callers that work with partitions directly.
 */
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Partitioning;

namespace Obtarel.Pmu.Data {
    /// <summary>
    /// Hands out the cached repository session of a counter partition.
    /// </summary>
    class CounterPartitionRepoHelper {
        private readonly NhSessionWrapper _sessionWrapper;
        private readonly ICounterPartitionManager _partitionManager;

        public ICounterPartitionManager PartitionManager {
            get { return _partitionManager; }
        }

        public CounterPartitionRepoHelper(NhSessionWrapper sessionWrapper, ICounterPartitionManager partitionManager) {
            _sessionWrapper = sessionWrapper;
            _partitionManager = partitionManager;
        }

        public IRepositorySession GetCachedSession(CounterPartitionKey key) {
            return _sessionWrapper.GetCachedSessionForPartition(key, _partitionManager);
        }
    }
}
