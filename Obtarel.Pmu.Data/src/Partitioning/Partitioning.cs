using System;
using System.Collections.Generic;
using System.Data;
using NHibernate;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Partitioning
{
    /// <summary>
    /// Tells how the data is going to be partitioned. Currently dates is the only supported way of partitioning. 
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public enum PartitionInterval
    {
        /// <summary>
        /// Zero means the interval is not set; the real intervals start at 1.
        /// </summary>
        Unknown,
        Month = 1,
        Week = 2
    }

    public enum PartitionType
    {
        SqlServerLegacy,
        SqlServerColumn,

        Time = SqlServerLegacy
    }

    /// <summary>
    /// A Key passed to IPartitionManager for operating on a database partitions.
    /// </summary>
	public interface IPartitionKey
    {
        /// <summary>
        /// Gets a PartitionKey's pmu id.
        /// </summary>
        int PmuId { get; }

        /// <summary>
        /// Gets the name of a PartitionKey.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Whehter or not to create database table on the fly.
        /// </summary>
        bool CreateIfNeeded { get; }

        /// <summary>
        /// Signals that the partition is part of a StatelessSession.
        /// </summary>
        bool IsStateless { get; }
    }

    /// <summary>
    /// An abstraction over data partitions which can be dedicated to PMUs.
    /// </summary>
    public interface IPartitionManager<T> where T : IPartitionKey
    {
        /// <summary>
        /// Tries to create a raw DB connection given a partition key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        IDbConnection TryCreateConnection(T key);

        /// <summary>
        /// Checks if a given partition already exists in the database and is operational.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        bool DoesPartitionExist(T key);

        /// <summary>
        /// Ensures that a partition exists and is ready to accept data.
        /// </summary>
        /// <param name="key"></param>
        void EnsurePartitionExists(T key);

        /// <summary>
        /// Returns a partition info object which holds all partition-related information.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        PartitionInfo<T> GetPartition(T key);

        /// <summary>
        /// Returns all the partitions that belong to this manager.
        /// </summary>
        /// <returns></returns>
        IEnumerable<PartitionInfo<T>> GetAllPartitions();

        /// <summary>
        /// Destroys all partitions managed by this partition manager. This opertion cannot be undone.
        /// </summary>
        void DestroyAllPartitionsChuckNorrisStyle();

        /// <summary>
        /// Opens a repository session on a given partition.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        IRepositorySession OpenRepoSession(T key);

	    /// <summary>
	    /// Metadata for the partition's database, keyed by name.
	    /// </summary>
	    IReadOnlyDictionary<string, DbMeta> GetMetadata(T key);
	}

    /// <summary>
    /// Describes common partition-related operations.
    /// </summary>
    // ReSharper disable once PossibleNullableTypeInferrenceInReferenceType
    public interface IPartitionActions<T> where T : IPartitionKey
    {
        /// <summary>
        /// Given a key, opens and returns NHibernate session.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        ISession OpenSession(T key);

        /// <summary>
        /// Opens and returns Stateless NHibernate session.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        IStatelessSession OpenStatelessSession(T key);

        /// <summary>
        /// Given a PartitionKey, opens and returns ADO.NET connection to a database.
        /// </summary>
        /// <returns></returns>
        IDbConnection GetDbConnection();

        /// <summary>
        /// Given NHibernate session, generates and writes schema directly into provided NHibernate session.
        /// </summary>
        /// <param name="session"></param>
        void WriteSchema(ISession session);

        /// <summary>
        /// Given a PartitionKey, returns a Tuple of database physical and logical names.
        /// </summary>
        /// <returns></returns>
        Tuple<string, string> GetDbNames(T key);

        IReadOnlyDictionary<string, DbMeta> GetMetaData(T key);
    }

    /// <summary>
    /// Determines how partitions are managed.
    /// </summary>
    public interface IPmuTimeKeyManager
    {
        /// <summary>
        /// Name of the partition.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Partition interval.
        /// </summary>
        PartitionInterval Interval { get; }

        /// <summary>
        /// Gets a key belonging to a pmu and in a given time range.
        /// </summary>
        /// <param name="pmuId"></param>
        /// <param name="timestamp">timestamp must be in DateTime.Ticks format</param>
        /// <param name="createIfNeeded">create database if query points to non existing key</param>
        /// <param name="stateless"></param>
        /// <returns></returns>
        PmuTimePartitionKey GetKey(int pmuId, long timestamp, bool createIfNeeded, bool stateless = false);

        /// <summary>
        /// Gets a key given a string representation of database name.
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        PmuTimePartitionKey GetKey(string dbName);

        /// <summary>
        /// Gets a sequence of keys based on the PartitionInterval by which this PartitionKeyManager is designed to manage partitions.
        /// </summary>
        /// <param name="pmuId"></param>
        /// <param name="timeRange"></param>
        /// <param name="descending"></param>
        /// <returns></returns>
        IEnumerable<PmuTimePartitionKey> GetKeys(int pmuId, Range<long> timeRange, bool descending = false);

        /// <summary>
        /// The date tag is the integer compared against keys to decide whether a database lies
        /// inside a time range.
        /// </summary>
        int GetDateTag(long timestamp);

        /// <summary>
        /// Database names begin with one of these prefixes, which is how partition databases are
        /// found by name on the server.
        /// </summary>
        string DataBasePrefix { get; }
        string DataBaseAlternativePrefix { get; }
    }
}
