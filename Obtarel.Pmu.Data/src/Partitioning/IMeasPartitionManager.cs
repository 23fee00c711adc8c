using System.Collections;
using System.Collections.Generic;
using NHibernate;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Configuration;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Partitioning
{
    /// <summary>
    /// An abstraction for interacting with partitions that contain measurement data.
    /// Measurement data database is partitioned in two ways:
    /// 1) Horizontally: data from duffernet PMUs is stored in different databases
    /// 2) Vertically:   data which is outside the interval such as year-month is stored in a separate database
    /// </summary>
    public interface IMeasPartitionManager : IPartitionManager<PmuTimePartitionKey>
    {
        /// <summary>
        /// Maps PMU ids and timestamps to partition keys and parses database names back into keys.
        /// </summary>
        IPmuTimeKeyManager KeyManager { get; }
        /// <summary>
        /// Gets all the partitions for given pmu id.
        /// </summary>
        /// <param name="pmuId"></param>
        /// <returns></returns>
        IIndexable<PartitionInfo<PmuTimePartitionKey>> GetPartitionsForDevice(int pmuId);
        
        /// <summary>
        /// Gets all partitions in a given time range.
        /// </summary>
        /// <param name="range"></param>
        /// <returns></returns>
        IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetPartitionsForTimeRange(Range<long> range);

        /// <summary>
        /// Gets all the partitions within a given time range for a given pmu id.
        /// </summary>
        /// <param name="pmuId"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetPartitionsForTimeRange(int pmuId, Range<long> range);
        /// <summary>
        /// Returns the partition with the latest time for the device.
        /// </summary>
        PartitionInfo<PmuTimePartitionKey> GetLastPartition(int pmuId);
    }

    /// <summary>
    /// Counter partitions are keyed by device only, so DestroyPartition takes just a PMU id.
    /// </summary>
    public interface ICounterPartitionManager : IPartitionManager<CounterPartitionKey>
    {
        void DestroyPartition(int pmuId);
    }
}
