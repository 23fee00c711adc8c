using System.Collections.Generic;
using Obtarel.Pmu.Data.Partitioning;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// Encasulates the common operations which can be performed on entities.
    /// </summary>
    public interface IRepository
    {
        /// <summary>
        /// Creates and opens a repository session exposing current repository's operations.
        /// </summary>
        /// <returns></returns>
        IRepositorySession CreateSession();

        /// <summary>
        /// Measurement, aggregate and misc data each have their own time-partitioned manager; the
        /// aggregate manager may be the same instance as the measurement manager.
        /// </summary>
        IMeasPartitionManager MeasPartitionManager { get; }
        IMeasPartitionManager AggrPartitionManager { get; }
        ICounterPartitionManager CounterPartitionManager { get; }
        IMeasPartitionManager MiscDataPartitionManager { get; }

        /// <summary>
        /// Each method opens a session bound to the database of the given key.
        /// </summary>
        IRepositorySession CreateSessionForMeasPartition(PmuTimePartitionKey key);
        IRepositorySession CreateSessionForAggrPartition(PmuTimePartitionKey key);
        IRepositorySession CreateSessionForCntrPartition(CounterPartitionKey key);
        IRepositorySession CreateSessionForMiscPartition(PmuTimePartitionKey key);

        IEnumerable<PmuTimePartitionKey> GetMeasPartitions(int pmuId);
        IEnumerable<PmuTimePartitionKey> GetMiscDataPartitions(int pmuId);
    }
}
