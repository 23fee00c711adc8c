/*
 * Holds process-wide NHibernate access to a common database and to four partitioned stores:
 * measurements, aggregates, counters and misc data. Initialize builds the single instance. The
 * constructor creates each session factory and proves it can connect, then InitManagers picks the
 * partition managers from settings, and callers reach everything through Instance. Partition
 * sessions are opened on connections that a partition manager supplies for a key. The nested
 * action classes let those managers call back into the singleton for sessions, raw connections,
 * schema writing, file paths and database metadata. Validity checks probe each mapped entity and
 * report false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Pmu.Data.Caching;
using Obtarel.Pmu.Data.Repositories;
using Obtarel.Pmu.Entities;
using NHibernate;
using log4net;
using Obtarel.Core;
using Obtarel.Pmu.Data.Partitioning;
using CounterPartitionKey = Obtarel.Pmu.Data.Partitioning.CounterPartitionKey;
using NHibernate.Impl;
using Settings = Obtarel.Pmu.Data.Settings;

namespace Obtarel.Pmu.Data.Configuration
{
    /// <summary>
    /// Reachable only through Instance after Initialize has run; the private constructor keeps
    /// callers from building extra sets of session factories.
    /// </summary>
    public sealed class SessionManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SessionManager));
        /// <summary>
        /// Volatile so that the unlocked first check in Initialize sees the value another thread
        /// wrote inside the lock.
        /// </summary>
        private static volatile bool _initDone = false;
        private static readonly object _initLock = new object();

        public class DbConnectionEventArgs : EventArgs
        {
            public IDbConnection DbConnection { get; set; }
        }

        /// <summary>
        /// Starts with an empty handler, so raising it never needs a null check; subscribers
        /// receive the connection in DbConnectionEventArgs.
        /// </summary>
        public event EventHandler<DbConnectionEventArgs> OnCreatingDbConnection = (a, b) => { };

        /// <summary>
        /// Runs once, from Initialize. Each factory is built and then a session is opened and
        /// disposed at once. A bad connection string or an unreachable server therefore throws here
        /// and aborts Initialize, rather than failing on first use.
        /// </summary>
        private SessionManager()
        {
            Action<string> startupDbg = what =>
            {
                Log4NetExt.Info(Log, "Initializing ", what, "...");
            };

            startupDbg("common session factory");
            _sessionFactory = Init.CreateSessionFactory();
            Log.Info(" -> Trying to create a connection...");
            using (_sessionFactory.OpenSession()) { }

            // meas
            startupDbg("measurement partition session factory");
            // The SeparateCacheDb flag is passed in because, when it is false, this same factory
            // also serves the aggregate data below.
            _measPartitionSessionFactory = Init.CreateMeasPartitionSessionFactory(SettingsHelper<Settings>.Current.SqlServer.SeparateCacheDb);
            Log.Info(" -> Trying to create a connection...");
            using (_measPartitionSessionFactory.OpenSession()) { }

            // counters
            startupDbg("counter partition session factory");
            _counterPartitionSessionFactory = Init.CreateCounterPartitionSessionFactory();
            Log.Info(" -> Trying to create a connection...");
            using (_counterPartitionSessionFactory.OpenSession()) { }

            // misc data
            startupDbg("misc partition session factory");
            _miscDataPartitionSessionFactory = Init.CreateMiscDataPartitionSessionFactory();
            Log.Info(" -> Trying to create a connection...");
            using (_miscDataPartitionSessionFactory.OpenSession()) { }

            // aggregates
            startupDbg("aggregate (cache) partition session factory");
            // With SeparateCacheDb off, aggregates share the measurement factory object, so the
            // connection test that follows repeats the one above.
            _aggrPartitionSessionFactory = SettingsHelper<Settings>.Current.SqlServer.SeparateCacheDb
                ? Init.CreateAggrDataPartitionSessionFactory()
                : _measPartitionSessionFactory;
            Log.Info(" -> Trying to create a connection...");
            using (_aggrPartitionSessionFactory.OpenSession()) { }

            InitModeSettings();
        }

        /// <summary>
        /// Any exception from this step is logged and swallowed, so it never stops construction or
        /// RecreateDb.
        /// </summary>
        private void InitModeSettings()
        {
            try
            {
                MagicConstants.Hardkodirano("TODO: dodaj defaultne estimation settingse");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        private ISessionFactory _sessionFactory;
        public ISessionFactory CommonSessionFactory
        { get { return _sessionFactory; } }

        private ISessionFactory _measPartitionSessionFactory;
        public ISessionFactory MeasPartitionSessionFactory
        { get { return _measPartitionSessionFactory; } }

        private ISessionFactory _aggrPartitionSessionFactory;
        public ISessionFactory AggrPartitionSessionFactory
        { get { return _aggrPartitionSessionFactory; } }

        private ISessionFactory _counterPartitionSessionFactory;
        public ISessionFactory CounterPartitionSessionFactory
        { get { return _counterPartitionSessionFactory; } }

        private ISessionFactory _miscDataPartitionSessionFactory;
        public ISessionFactory MiscDataPartitionSessionFactory
        { get { return _miscDataPartitionSessionFactory; } }

        /// <summary>
        /// The manager fields stay null until InitManagers runs, which Initialize does right after
        /// construction.
        /// </summary>
        private IMeasPartitionManager _measPartitionManager;
        public IMeasPartitionManager MeasPartitionManager
        { get { return _measPartitionManager; } }

        /// <summary>
        /// Holds the same object as _measPartitionManager when SeparateCacheDb is off.
        /// </summary>
        private IMeasPartitionManager _aggrPartitionManager;
        public IMeasPartitionManager AggrPartitionManager
        { get { return _aggrPartitionManager; } }

        private ICounterPartitionManager _counterPartitionManager;
        public ICounterPartitionManager CounterPartitionManager
        { get { return _counterPartitionManager; } }

        private IMeasPartitionManager _miscDataPartitionManager;
        public IMeasPartitionManager MiscDataPartitionManager
        { get { return _miscDataPartitionManager; } }

        /// <summary>
        /// Filled lazily on first access through MetaCache and then kept for the instance's
        /// lifetime; nothing here resets it.
        /// </summary>
        private CachedDbMetaRepo.Cache _metaCache = null;
        /// <summary>
        /// Loads the DbMeta rows from the common database on the first call only.
        /// </summary>
        private CachedDbMetaRepo.Cache MetaCache
        {
            get
            {
                if (_metaCache == null)
                {
                    _metaCache = LoadDbMeta();
                    if (_metaCache == null)
                    {
                        // even if loading the list of DB-s failed we create a cache
                        // with an empty list so we don't retry and fail repeatedly
                        _metaCache = new CachedDbMetaRepo.Cache(new List<DbMeta>());
                    }
                }
                return _metaCache;
            }
        }

        /// <summary>
        /// Queries every DbMeta row through the common factory. A query failure is logged and
        /// returned as null, which MetaCache replaces with an empty cache. A failure to open the
        /// session lies outside the try and propagates to the caller.
        /// </summary>
        private CachedDbMetaRepo.Cache LoadDbMeta()
        {
            using (var session = _sessionFactory.OpenSession())
            {
                using (var repo = new NhRepositorySession(session))
                {
                    try
                    {
                        List<DbMeta> metaDataList = repo.Query<DbMeta>().ToList();
                        return new CachedDbMetaRepo.Cache(metaDataList);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up one database's metadata entries by name in the cached list; the first call
        /// triggers the common-database load. The partition action classes call this with the
        /// partition key's Name.
        /// </summary>
        public IReadOnlyDictionary<string, DbMeta> GetMetaData(string dbname)
        {
            return MetaCache.GetMetadataForDb(dbname);
        }

        /// <summary>
        /// The four helpers differ only in the key manager (weekly, monthly, monthly cache, monthly
        /// misc) and in the action class, which binds the manager to one session factory and one
        /// path lookup.
        /// </summary>
        static IMeasPartitionManager MeasWeekly()
        {
            return new MeasPartitionManager(KeyManagers.Weekly, new MeasPartitionActions());
        }

        static IMeasPartitionManager MeasMonthly()
        {
            return new MeasPartitionManager(KeyManagers.Monthly, new MeasPartitionActions());
        }

        static IMeasPartitionManager CacheMonthly()
        {
            return new MeasPartitionManager(KeyManagers.MonthlyCache, new AggrPartitionActions());
        }

        static IMeasPartitionManager MiscMonthly()
        {
            return new MeasPartitionManager(KeyManagers.MonthlyMisc, new MiscPartitionActions());
        }

        /// <summary>
        /// Picks the data and log file paths for a partition's database. It uses the configured
        /// defaults unless an entry in SqlPathsByPMU lists the key's PmuId, in which case the first
        /// such entry wins. For example, with entry A listing {3, 4} and entry B listing {7, 9},
        /// PmuId 7 gets B's paths and PmuId 5 keeps the defaults.
        /// </summary>
        private Tuple<string, string> GetByPmuId(IPartitionKey key)
        {
            string sqlDataFilePath = SettingsHelper<Settings>.Current.SqlServer.DefaultSqlDataFilePath;
            string sqlLogFilePath = SettingsHelper<Settings>.Current.SqlServer.DefaultSqlLogFilePath;

            int pmuId = key.PmuId;

            var sqlDbPathInfo = SettingsHelper<Settings>.Current.SqlServer.SqlPathsByPMU
                .Where(path => path.PmuList.Contains(pmuId))
                .FirstOrDefault();

            if (sqlDbPathInfo != null)
            {
                sqlDataFilePath = sqlDbPathInfo.SqlDataPath;
                sqlLogFilePath = sqlDbPathInfo.SqlLogPath;
            }

            return Tuple.Create(sqlDataFilePath, sqlLogFilePath);
        }

        /// <summary>
        /// Ignores the key and always returns the aggregate default paths, so per-device path
        /// overrides never apply to aggregate partitions.
        /// </summary>
        private Tuple<string, string> GetAggrByPmuId(IPartitionKey key)
        {
            string sqlDataFilePath = SettingsHelper<Settings>.Current.SqlServer.DefaultAggrSqlDataFilePath;
            string sqlLogFilePath = SettingsHelper<Settings>.Current.SqlServer.DefaultAggrSqlLogFilePath;
            return Tuple.Create(sqlDataFilePath, sqlLogFilePath);
        }

        /// <summary>
        /// Opens its own common session, runs the entity probe below and logs the verdict; an error
        /// while opening the session is not caught here.
        /// </summary>
        public bool IsCommonDatabaseValid()
        {
            Log.Info("Checking if common database is valid...");

            using (var session = _sessionFactory.OpenSession())
            {
                using (var repo = new NhRepositorySession(session))
                {
                    bool result = IsCommonDatabaseValid(repo);
                    Log4NetExt.Info(Log, "Db is ", result ? "valid" : "INVALID");
                    return result;
                }
            }
        }

        /// <summary>
        /// Checks one measurement partition. Any exception, including one raised while opening the
        /// partition connection, is logged and reported as false. The finally block disposes the
        /// session whether the check succeeded or threw.
        /// </summary>
        public bool IsPartitionedDatabaseValid(PmuTimePartitionKey key)
        {
            Log4NetExt.Info(Log, "Checking if partition ", key.ToString(), " is valid...");
            ISession session = null;
            try
            {
                session = OpenSessionForMeasPartition(key);

                using (var repo = new NhRepositorySession(session))
                {
                    bool result = IsPartitionDatabaseValid(repo);
                    Log4NetExt.Info(Log, "Db is ", result ? "valid" : "INVALID");
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Log4NetExt.Info(Log, "Db is ", "INVALID");
                return false;
            }
            finally
            {
                if (session != null)
                    session.Dispose();
            }
        }

        /// <summary>
        /// Opens and disposes its own session on the common factory. The partition variants below
        /// instead write into a session the caller supplies, which the action classes forward from
        /// their managers.
        /// </summary>
        public void CreateCommonDbSchema()
        {
            using (var session = _sessionFactory.OpenSession())
                Init.CreateCommonDbSchema(session);
        }

        public void CreateMeasPartitionDbSchema(ISession session)
        {
            Init.CreateMeasPartitionDbSchema(session);
        }

        public void CreateAggrPartitionDbSchema(ISession session)
        {
            Init.CreateAggrPartitionDbSchema(session);
        }

        public void CreateCounterPartitionDbSchema(ISession session)
        {
            Init.CreateCounterPartitionDbSchema(session);
        }

        public void CreateMiscDataPartitionDbSchema(ISession session)
        {
            Init.CreateMiscDataPartitionDbSchema(session);
        }

        /// <summary>
        /// Rebuilds the schema through Init, then reruns InitModeSettings, the same step the
        /// constructor ends with.
        /// </summary>
        public void RecreateDb()
        {
            Init.RecreateSchema();
            InitModeSettings();
        }

        /// <summary>
        /// Probes the common schema by asking for any row of each mapped entity. A missing table or
        /// column makes the query throw; the exception is logged and turned into false, so the
        /// first failing entity ends the check. An empty table passes, since only the query has to
        /// succeed. An entity added to the common schema needs a probe here to be covered.
        /// </summary>
        public bool IsCommonDatabaseValid(IRepositorySession session)
        {
            try
            {
                session.FindAny<DbMeta>();
                session.FindAny<ExportRequest>();
                session.FindAny<DeviceRequest>();
                session.FindAny<GpsLocation>();
                session.FindAny<PmuDevice>();
                session.FindAny<VectorValue>();
                session.FindAny<ScalarValue>();
                session.FindAny<SystemEvent>();
                session.FindAny<AnalysisRule>();
                session.FindAny<Event>();
                session.FindAny<Clamp>();
                session.FindAny<MeasurementGroup>();
                session.FindAny<MeasurementSetup>();
                session.FindAny<Campaign>();
                session.FindAny<Contact>();
                session.FindAny<Customer>();
                session.FindAny<LocalTriggerData>();
                session.FindAny<UrlMapping>();
                session.FindAny<EventGroup>();
                session.FindAny<WaveformRequest>();
                session.FindAny<ValueDefinition>();
                session.FindAny<PendingPmuSettingUpload>();
                session.FindAny<TableVersion>();
                session.FindAny<CampaignContactAssociation>();
                session.FindAny<CampaignPmuDeviceAssociation>();
                session.FindAny<C37linkConfig>();
                session.FindAny<C37powerLine>();
                session.FindAny<CustomPmuLink>();
                session.FindAny<PmuAlarmEntry>();
                session.FindAny<ModeEvent>();
                session.FindAny<DiffEvent>();
                session.FindAny<DistanceEvent>();
                session.FindAny<SheddingEvent>();
                session.FindAny<DistanceZone>();
                session.FindAny<ChannelMapping>();
                session.FindAny<EstimationSettings>();
                session.FindAny<ModeDetectionRule>();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same probing approach for a measurement partition, covering only the two partition
        /// entity types.
        /// </summary>
        public bool IsPartitionDatabaseValid(IRepositorySession session)
        {
            try
            {
                session.FindAny<PhasorMeasurement>();
                session.FindAny<MeasurementPacket>();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same probing approach, applied to the three aggregate cache tables.
        /// </summary>
        public bool IsCacheDatabaseValid(IRepositorySession session)
        {
            try
            {
                session.FindAny<Cache60x1m>();
                session.FindAny<Cache60x1s>();
                session.FindAny<Cache24x1h>();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }
        /// <summary>
        /// Bypasses sessions: it casts the factory to NHibernate's SessionFactoryImpl to reach its
        /// connection provider, takes a raw connection and hands it to DbConnectionManager for
        /// wrapping. The DebugStopwatch gets WarningIfTooLong as its callback for slow acquisition.
        /// The four methods after this one repeat the pattern for the other factories; for
        /// aggregates that may be the measurement factory.
        /// </summary>
        public IDbConnection GetCommonDbConnection()
        {
            using (new DebugStopwatch(Log, WarningIfTooLong, "GetCommonDbConnection"))
            {
                IDbConnection con = ((SessionFactoryImpl)CommonSessionFactory).ConnectionProvider.GetConnection();
                return DbConnectionManager.Instance.CreateWrapper(con);
            }
        }

        public IDbConnection GetMeasPartitionDbConnection()
        {
            using (new DebugStopwatch(Log, WarningIfTooLong, "GetMeasPartitionDbConnection"))
            {
                IDbConnection con = ((SessionFactoryImpl)MeasPartitionSessionFactory).ConnectionProvider.GetConnection();
                return DbConnectionManager.Instance.CreateWrapper(con);
            }
        }

        public IDbConnection GetAggrPartitionDbConnection()
        {
            using (new DebugStopwatch(Log, WarningIfTooLong, "GetAggrPartitionDbConnection"))
            {
                IDbConnection con = ((SessionFactoryImpl)AggrPartitionSessionFactory).ConnectionProvider.GetConnection();
                return DbConnectionManager.Instance.CreateWrapper(con);
            }
        }

        public IDbConnection GetCounterPartitionDbConnection()
        {
            using (new DebugStopwatch(Log, WarningIfTooLong, "GetCounterPartitionDbConnection"))
            {
                IDbConnection con = ((SessionFactoryImpl)CounterPartitionSessionFactory).ConnectionProvider.GetConnection();
                return DbConnectionManager.Instance.CreateWrapper(con);
            }
        }

        public IDbConnection GetMiscDataPartitionDbConnection()
        {
            using (new DebugStopwatch(Log, WarningIfTooLong, "GetMiscDataPartitionDbConnection"))
            {
                IDbConnection con = ((SessionFactoryImpl)MiscDataPartitionSessionFactory).ConnectionProvider.GetConnection();
                return DbConnectionManager.Instance.CreateWrapper(con);
            }
        }

        /// <summary>
        /// Warns only when acquisition takes more than 500 ms, formatting the time with one decimal
        /// in invariant culture. For example, 512.34 ms is logged as 512.3, while exactly 500 ms
        /// stays silent.
        /// </summary>
        private void WarningIfTooLong(double elapsedMs)
        {
            if (elapsedMs > 500)
                Log4NetExt.Warn(Log, "Acquiring the connection took too long: ", elapsedMs.ToString("0.0", CultureInfo.InvariantCulture), " ms");
        }

        /// <summary>
        /// Partition listings delegate to the managers chosen in InitManagers. With SeparateCacheDb
        /// off, GetAllAggrPartitions returns the measurement partitions, because both fields then
        /// hold the same manager.
        /// </summary>
        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetAllMeasPartitions(int pmuId)
        {
            return MeasPartitionManager.GetPartitionsForDevice(pmuId);
        }

        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetAllAggrPartitions(int pmuId)
        {
            return AggrPartitionManager.GetPartitionsForDevice(pmuId);
        }

        public IEnumerable<PartitionInfo<PmuTimePartitionKey>> GetAllMiscDataPartitions(int pmuId)
        {
            return MiscDataPartitionManager.GetPartitionsForDevice(pmuId);
        }

        /// <summary>
        /// Works only through side effects. It builds the key from the PMU and the date's ticks,
        /// opens a session for that partition and disposes it together with its connection at once.
        /// Whatever the manager does while creating that connection is what this call relies on.
        /// </summary>
        public void EnsureMeasPartitionExists(int pmuId, DateTime date)
        {
            var key = _measPartitionManager.KeyManager.GetKey(pmuId, date.Ticks, true, false);
            NhRepositorySession.DisposeSessionWithDbConnection(OpenSessionForMeasPartition(key));
        }

        public void EnsureAggrPartitionExists(int pmuId, DateTime date)
        {
            var key = _aggrPartitionManager.KeyManager.GetKey(pmuId, date.Ticks, true, false);
            NhRepositorySession.DisposeSessionWithDbConnection(OpenSessionForAggrPartition(key));
        }

        public void EnsureMiscDataPartitionExists(int pmuId, DateTime date)
        {
            var key = _miscDataPartitionManager.KeyManager.GetKey(pmuId, date.Ticks, true, false);
            NhRepositorySession.DisposeSessionWithDbConnection(OpenSessionForMiscDataPartition(key));
        }

        /// <summary>
        /// Common sessions use the factory's own connection handling. They carry
        /// SelfTransientInterceptor, as do the stateful partition sessions; stateless sessions get
        /// no interceptor.
        /// </summary>
        public ISession OpenCommonSession()
        {
            return CommonSessionFactory.OpenSession(SelfTransientInterceptor.Instance);
        }

        public IStatelessSession OpenCommonStatelessSession()
        {
            return CommonSessionFactory.OpenStatelessSession();
        }

        /// <summary>
        /// Returns null rather than throwing when the partition manager yields no connection, so
        /// callers must check for it. The connection is handed to NHibernate as a user-supplied
        /// DbConnection, which the session does not close itself; the Ensure methods therefore
        /// dispose such sessions through DisposeSessionWithDbConnection. A connection that is not a
        /// DbConnection fails the cast.
        /// </summary>
        public ISession OpenSessionForMeasPartition(PmuTimePartitionKey key)
        {
            IDbConnection connection = MeasPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return MeasPartitionSessionFactory.OpenSession((System.Data.Common.DbConnection)connection, SelfTransientInterceptor.Instance);
        }

        /// <summary>
        /// Stateless counterpart, with the same null rule and cast and no interceptor.
        /// </summary>
        public IStatelessSession OpenStatelessSessionForMeasPartition(PmuTimePartitionKey key)
        {
            IDbConnection connection = MeasPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return MeasPartitionSessionFactory.OpenStatelessSession((System.Data.Common.DbConnection)connection);
        }

        /// <summary>
        /// The aggregate, counter and misc variants below follow the same rules. The aggregate ones
        /// use the aggregate factory and manager, which may be the measurement ones.
        /// </summary>
        public ISession OpenSessionForAggrPartition(PmuTimePartitionKey key)
        {
            IDbConnection connection = AggrPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return AggrPartitionSessionFactory.OpenSession((System.Data.Common.DbConnection)connection, SelfTransientInterceptor.Instance);
        }

        public IStatelessSession OpenStatelessSessionForAggrPartition(PmuTimePartitionKey key)
        {
            IDbConnection connection = AggrPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return AggrPartitionSessionFactory.OpenStatelessSession((System.Data.Common.DbConnection)connection);
        }

        public ISession OpenSessionForCounterPartition(CounterPartitionKey key)
        {
            IDbConnection connection = CounterPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return CounterPartitionSessionFactory.OpenSession((System.Data.Common.DbConnection)connection, SelfTransientInterceptor.Instance);
        }

        public IStatelessSession OpenStatelessSessionForCounterPartition(CounterPartitionKey key)
        {
            IDbConnection connection = CounterPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return CounterPartitionSessionFactory.OpenStatelessSession((System.Data.Common.DbConnection)connection);
        }

        public ISession OpenSessionForMiscDataPartition(PmuTimePartitionKey key)
        {
            IDbConnection connection = MiscDataPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return MiscDataPartitionSessionFactory.OpenSession((System.Data.Common.DbConnection)connection, SelfTransientInterceptor.Instance);
        }

        public IStatelessSession OpenStatelessSessionForMiscDataPartition(PmuTimePartitionKey key)
        {
            IDbConnection connection = MiscDataPartitionManager.TryCreateConnection(key);
            if (connection == null)
                return null;
            return MiscDataPartitionSessionFactory.OpenStatelessSession((System.Data.Common.DbConnection)connection);
        }

        /// <summary>
        /// Adapter handed to CounterPartitionManager so the manager can call back into the
        /// singleton. Every member goes through Instance, so it works only after Initialize has
        /// assigned it.
        /// </summary>
        private class CounterPartitionActions : IPartitionActions<CounterPartitionKey>
        {
            public ISession OpenSession(CounterPartitionKey key)
            {
                return Instance.OpenSessionForCounterPartition(key);
            }

            public IStatelessSession OpenStatelessSession(CounterPartitionKey key)
            {
                return Instance.OpenStatelessSessionForCounterPartition(key);
            }

            public IDbConnection GetDbConnection()
            {
                return Instance.GetCounterPartitionDbConnection();
            }

            public void WriteSchema(ISession session)
            {
                Instance.CreateCounterPartitionDbSchema(session);
            }

            /// <summary>
            /// Returns file paths, not names, chosen per PMU by GetByPmuId.
            /// </summary>
            public Tuple<string, string> GetDbNames(CounterPartitionKey key)
            {
                return Instance.GetByPmuId(key);
            }

            public IReadOnlyDictionary<string, DbMeta> GetMetaData(CounterPartitionKey key)
            {
                return Instance.GetMetaData(key.Name);
            }
        }

        /// <summary>
        /// Measurement adapter. When SeparateCacheDb is off it also serves aggregates, because the
        /// aggregate manager is then the measurement manager.
        /// </summary>
        private class MeasPartitionActions : IPartitionActions<PmuTimePartitionKey>
        {
            public ISession OpenSession(PmuTimePartitionKey key)
            {
                return Instance.OpenSessionForMeasPartition(key);
            }

            public IStatelessSession OpenStatelessSession(PmuTimePartitionKey key)
            {
                return Instance.OpenStatelessSessionForMeasPartition(key);
            }

            public IDbConnection GetDbConnection()
            {
                return Instance.GetMeasPartitionDbConnection();
            }

            public void WriteSchema(ISession session)
            {
                Instance.CreateMeasPartitionDbSchema(session);
            }

            public Tuple<string, string> GetDbNames(PmuTimePartitionKey key)
            {
                return Instance.GetByPmuId(key);
            }

            public IReadOnlyDictionary<string, DbMeta> GetMetaData(PmuTimePartitionKey key)
            {
                return Instance.GetMetaData(key.Name);
            }
        }

        /// <summary>
        /// Misc data adapter, like the measurement one but bound to the misc factory and manager;
        /// its file paths still come from the per-PMU lookup.
        /// </summary>
        private class MiscPartitionActions : IPartitionActions<PmuTimePartitionKey>
        {
            public ISession OpenSession(PmuTimePartitionKey key)
            {
                return Instance.OpenSessionForMiscDataPartition(key);
            }

            public IStatelessSession OpenStatelessSession(PmuTimePartitionKey key)
            {
                return Instance.OpenStatelessSessionForMiscDataPartition(key);
            }

            public IDbConnection GetDbConnection()
            {
                return Instance.GetMiscDataPartitionDbConnection();
            }

            public void WriteSchema(ISession session)
            {
                Instance.CreateMiscDataPartitionDbSchema(session);
            }

            public Tuple<string, string> GetDbNames(PmuTimePartitionKey key)
            {
                return Instance.GetByPmuId(key);
            }

            public IReadOnlyDictionary<string, DbMeta> GetMetaData(PmuTimePartitionKey key)
            {
                return Instance.GetMetaData(key.Name);
            }
        }

        /// <summary>
        /// Aggregate adapter, used only by CacheMonthly when SeparateCacheDb is on. It differs from
        /// the other adapters by taking its file paths from GetAggrByPmuId.
        /// </summary>
        private class AggrPartitionActions : IPartitionActions<PmuTimePartitionKey>
        {
            public ISession OpenSession(PmuTimePartitionKey key)
            {
                return Instance.OpenSessionForAggrPartition(key);
            }

            public IStatelessSession OpenStatelessSession(PmuTimePartitionKey key)
            {
                return Instance.OpenStatelessSessionForAggrPartition(key);
            }

            public IDbConnection GetDbConnection()
            {
                return Instance.GetAggrPartitionDbConnection();
            }

            public void WriteSchema(ISession session)
            {
                Instance.CreateAggrPartitionDbSchema(session);
            }

            public Tuple<string, string> GetDbNames(PmuTimePartitionKey key)
            {
                return Instance.GetAggrByPmuId(key);
            }

            public IReadOnlyDictionary<string, DbMeta> GetMetaData(PmuTimePartitionKey key)
            {
                return Instance.GetMetaData(key.Name);
            }
        }

        /// <summary>
        /// Holds the singleton reference, which only Initialize writes.
        /// </summary>
        private class Nested
        {
            internal static SessionManager SessionManagerInstance;
        }

        /// <summary>
        /// Null until Initialize has run; every member of the nested action classes depends on it.
        /// </summary>
        public static SessionManager Instance
        {
            get { return Nested.SessionManagerInstance; }
        }

        /// <summary>
        /// Double-checked locking: the unlocked check skips the lock once setup is done, and the
        /// second check inside the lock stops a thread that was waiting from building a second
        /// instance. _initDone is set only after construction and InitManagers both succeed. An
        /// exception therefore leaves it false, and a later call starts again from scratch.
        /// </summary>
        public static void Initialize()
        {
            if (_initDone)
                return;

            lock (_initLock)
            {
                if (_initDone)
                    return;

                Nested.SessionManagerInstance = new SessionManager();
                // Runs after the instance is assigned, because the action classes given to the
                // managers reach back through Instance.
                Nested.SessionManagerInstance.InitManagers();

                _initDone = true;
            }
        }

        /// <summary>
        /// Chooses the managers from settings: weekly or monthly measurement partitions according
        /// to UseWeeklyDatabases, and either a separate monthly cache manager or the measurement
        /// manager itself according to SeparateCacheDb. Counters and misc data have fixed choices.
        /// It reads the same SeparateCacheDb setting the constructor used for the aggregate
        /// factory, so factory and manager stay paired.
        /// </summary>
        private void InitManagers()
        {
            Action<string> startupDbg = what =>
            {
                Log4NetExt.Info(Log, "Initializing ", what, "...");
            };

            startupDbg("measurement partition manager");
            _measPartitionManager = SettingsHelper<Settings>.Current.SqlServer.UseWeeklyDatabases ? MeasWeekly() : MeasMonthly();
            startupDbg("aggregates partition manager");
            _aggrPartitionManager = SettingsHelper<Settings>.Current.SqlServer.SeparateCacheDb ? CacheMonthly() : _measPartitionManager;

            startupDbg("counter partition manager");
            _counterPartitionManager = new CounterPartitionManager(new CounterPartitionActions());

            startupDbg("misc data partition manager");
            _miscDataPartitionManager = MiscMonthly();
        }

    }
}
