/*
 * Tracks partitions, each a separate database named by its key, and creates, opens and drops them
 * through the injected IPartitionActions. Subclasses own the in-memory cache (IsPartitionInCache,
 * GetOrInsertUniquePartitionKey, RemovePartitionFromCache), and "exists" in this class means "is
 * cached", not "is on the server". EnsurePartitionExists checks the cache under a per-key lock and
 * then checks the server. If the database is missing, it runs the creation script batch by batch,
 * writes the schema through a session, and only then caches the key; a failed creation drops the
 * database it made. TryCreateConnection builds on that path and evicts keys whose database can't
 * be switched to, so the next attempt checks the server again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using NHibernate;
using Obtarel.Core;
using Obtarel.Data;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;
using log4net;

namespace Obtarel.Pmu.Data.Partitioning
{
    /// <summary>
    /// T serves as a dictionary key in the per-key lock map and in subclass caches, so its Equals
    /// and GetHashCode decide which callers share a lock or an entry.
    /// </summary>
    internal abstract class BasePartitionManager<T> : IPartitionManager<T> where T : IPartitionKey
    {
        protected readonly ILog Log;

        /// <summary>
        /// Holds the creation script text once it has been read from disk; stays null until the
        /// first successful read.
        /// </summary>
        private string _createSqlTemplate;
        /// <summary>
        /// Guards only the first read of the creation script.
        /// </summary>
        private readonly object _templateShortLock = new object();

        /// <summary>
        /// One TimedLock per key, kept for the manager's lifetime; it serializes creation, caching
        /// and cache removal for the same partition across the base class and subclasses.
        /// </summary>
        private readonly ConcurrentDictionary<T, TimedLock> _partitionLocks = new ConcurrentDictionary<T, TimedLock>();

        public BasePartitionManager(IPartitionActions<T> actions)
        {
            Log = LogManager.GetLogger(GetType());
            Actions = actions;
        }

        /// <summary>
        /// Opens a session on the partition's own database and writes the schema through it; the
        /// helper then disposes the session together with its database connection.
        /// </summary>
        protected void WriteDbSchemaToDb(T key)
        {
            using (var session = Actions.OpenSession(key))
            {
                Actions.WriteSchema(session);

                NhRepositorySession.DisposeSessionWithDbConnection(session);
            }
        }

        /// <summary>
        /// Stateless keys get a StatelessRepoSession and others an NhRepositorySession; null comes
        /// back whenever the actions cannot open a session, so callers must check for it.
        /// </summary>
        public IRepositorySession OpenRepoSession(T key)
        {
            if (key.IsStateless)
            {
                var stateless = Actions.OpenStatelessSession(key);
                if (stateless == null)
                    return null;

                return new StatelessRepoSession(stateless);
            }
            else
            {
                var nspSession = Actions.OpenSession(key);
                if (nspSession == null)
                    return null;

                return new NhRepositorySession(nspSession);
            }
        }

        /// <summary>
        /// Callers treat the result as a server-level connection: TryCreateConnection switches it
        /// to the partition database, while creation, existence checks and drops run server-wide
        /// statements on it.
        /// </summary>
        protected IDbConnection GetDbConnectionUnchecked()
        {
            return Actions.GetDbConnection();
        }

        private readonly string CheckIfDatabaseExistsSql = @"SELECT IF(EXISTS (SELECT schema_name FROM information_schema.schemata WHERE (CONCAT('[', schema_name, ']') = @dbname OR schema_name = @dbname)), 0, 1)";

        /// <summary>
        /// Reads the creation script from the file named by CreateDbSqlFilename, in the directory
        /// of the executing assembly, and keeps it for the manager's lifetime.
        /// </summary>
        private string CreateDbSqlCommandTemplate
        {
            get
            {
                // The outer null test skips the lock once the script is loaded; the inner test
                // stops a thread that waited on the lock from reading the file a second time.
                if (_createSqlTemplate == null)
                {
                    lock (_templateShortLock)
                    {
                        if (_createSqlTemplate == null)
                        {
                            // CodeBase is a URI, so its path is unescaped (for example %20 back to
                            // a space) before the directory is taken from it.
                            UriBuilder vat_tne_madassembly_path = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);

                            // If the file can't be opened the exception propagates and the field
                            // stays null, so the next access tries again; FileShare.ReadWrite lets
                            // the read go ahead while another process has the file open for
                            // writing.
                            using (var fs = new FileStream(Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(vat_tne_madassembly_path.Path)), CreateDbSqlFilename), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (var sr = new StreamReader(fs))
                                {
                                    _createSqlTemplate = sr.ReadToEnd();
                                }
                            }
                        }
                    }
                }

                return _createSqlTemplate;
            }
        }

        /// <summary>
        /// Returns an open connection switched to the partition's database. Returns null when the
        /// partition isn't cached and CreateIfNeeded is false, or after three failed attempts.
        /// </summary>
        public IDbConnection TryCreateConnection(T key)
        {
            // Counts failed connection attempts only; when the partition is created in the
            // not-cached branch, the same pass carries on to open the connection.
            int tryNo = 3;

            while (tryNo > 0)
            {
                Log.Debug("-> Trying to create the connection");
                if (!DoesPartitionExist(key))
                {
                    if (key.CreateIfNeeded)
                    {
                        Log.Info("-> Partition does not exist, creating (CreateIfNeeded is true)");
                        EnsurePartitionExists(key);
                    }
                    else
                    {
                        Log.Debug("-> (No such partition)");
                        return null;
                    }
                }

                var conn = GetDbConnectionUnchecked();

                if (conn == null)
                {
                    Log.Error("GetDbConnectionUnchecked returned null");
                    // Evicting the key makes the next pass call EnsurePartitionExists again (when
                    // CreateIfNeeded is set), which checks the server and caches the key again if
                    // its database is there.
                    RemovePartitionFromCache(key);
                    tryNo--;
                }
                else
                {
                    try
                    {
                        Log.Debug("-> Changing database");
                        conn.ChangeDatabase(key.Name);
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Unable to switch database for connection " + conn + " to " + key.Name + " (db exists but not ready?)", exc);
                        RemovePartitionFromCache(key);
                        // The connection is disposed here because it never reaches the caller.
                        conn.Dispose();

                        tryNo--;

                        continue;
                    }
					Log.Debug("-> Connection created successfully");
                    return conn;
                }
            }

            // Reached only after all three attempts have failed.
            return null;
        }

        /// <summary>
        /// Only the subclass cache is consulted; the server is not queried.
        /// </summary>
        public bool DoesPartitionExist(T key)
        {
            Log.Debug("Checking if partition ", key, " in cache?");
            return IsPartitionInCache(key);
        }

        protected TimedLock GetPartitionLock(T key)
        {
            // GetOrAdd with a value builds a new TimedLock on every call, but only the first one
            // stored for a key is ever returned, so all callers for one key share the same lock.
            return _partitionLocks.GetOrAdd(key, new TimedLock(key.ToString()));
        }

        /// <summary>
        /// Makes sure the partition's database exists, has its schema and is cached; returns at
        /// once if the key is already cached.
        /// </summary>
        public void EnsurePartitionExists(T key)
        {
            string dbname = key.Name;

            // This first check runs without the lock, so the common, already-cached case never
            // waits on it.
            if (DoesPartitionExist(key)) 
            { 
                Log.Debug("Partition is already in cache");
                return;
            }

            Log.Debug("Partition not in cache, creating new database: ", key.ToStringSafe());

            using (GetPartitionLock(key).Acquire())
            {
                // Checked again under the per-key lock because another thread may have finished
                // creating this partition while this one waited.
                if (DoesPartitionExist(key))
                {
                    return;
                }

                // createdTheData marks that this call ran the whole creation script, so a failed
                // schema step drops only a database created here.
                bool createdTheData = false;
                bool createdTheSchema = false;

                using (new DebugStopwatch(s => Log.Info(s), "Creating new database '" + dbname + "'"))
                {
                    using (var conn = GetDbConnectionUnchecked())
                    {
                        // A database already on the server but not cached (for example after an
                        // eviction) is only cached, with no script or schema run; the return
                        // leaves every using block, releasing the connection, the stopwatch and
                        // the lock.
                        if (DoesDatabaseExistOnServer(conn, dbname))
                        {
                            GetOrInsertUniquePartitionKey(key);
                            Log.Debug("Database already exists: ", dbname);
                            return; // do not create it again...
                        }

                        // Item1 is the data path and Item2 the log path, as the next lines read
                        // them.
                        var paths = Actions.GetDbNames(key);

                        var dblogpath = paths.Item2;
                        var dbdatapath = paths.Item1;



                        // The placeholders are matched without regard to case, so {DBNAME} in the
                        // script is replaced as well.
                        var sql = CreateDbSqlCommandTemplate
                                .ReplaceCaseInsensitive("{dbname}", dbname)
                                .ReplaceCaseInsensitive("{dbdatapath}", dbdatapath)
                                .ReplaceCaseInsensitive("{dblogpath}", dblogpath);

                        // Each batch between GO lines is sent as its own command.
                        var sqls = SplitBatchSqlCommand(sql);

                        Log.Info("Database ", dbname, " does not exist, creating data: ", dbdatapath, ", log: ", dblogpath, ", settings path: ", SettingsHelper<Settings>.Current.SettingsFileName);

                        // hasCreatedDatabase turns true as soon as any batch has run, so on
                        // failure it tells whether there is something on the server to drop.
                        bool hasCreatedDatabase = false;
                        int creationTries = 3;

                        // creationTries is tested before it is decremented, giving at most three
                        // passes (3, 2, 1). A pass that runs every batch ends the loop, and a pass
                        // that throws rethrows, so later passes happen only when there are no
                        // batches at all.
                        while (!hasCreatedDatabase && (creationTries--) > 0)
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                try
                                {

                                    foreach (var s in sqls)
                                    {
                                        cmd.CommandTimeout = 600; // 10 minutter max
                                        cmd.CommandText = s;
                                        cmd.ExecuteNonQuery();
                                        hasCreatedDatabase = true;
                                    }

                                    Log.Info("Database ", dbname, " created successfully");
                                    createdTheData = true;
                                }
                                catch (Exception e)
                                {
                                    Log.Error(e);
                                    // After a partial run the database is dropped before the error
                                    // is rethrown, so the caller is not left with an incompletely
                                    // created database on the server.
                                    if (hasCreatedDatabase)
                                    {
                                        Log.Info("Unable to create ", dbname, ", dropping database.");
                                        DropDatabase(key, conn);
                                    }
                                    throw;
                                }
                            }
                        }

                        // Reached when no batch ran in any of the three passes, as with a script
                        // that has no GO line.
                        if (!hasCreatedDatabase)
                        {
                            throw new InvalidOperationException("FATAL ERROR! Could not create database: " + key);
                        }
                    }
                }

                var createSchemaTries = 0;

                // Pre-incrementing gives tries 1, 2 and 3; each failure is logged and the next try
                // starts, so schema errors are never thrown from this method.
                while (!createdTheSchema && (++createSchemaTries) <= 3)
                {
                    try
                    {
                        Log.Info("Writing db schema for database ", dbname, "...");
                        using (new DebugStopwatch(Log, "WriteDbSchemaToDb"))
                        {
                            WriteDbSchemaToDb(key);
                        }
                        Log.Info("Schema for database ", dbname, " was written successfully");
                        createdTheSchema = true;

                        WriteDbConfig(key);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Unable to write db schema (try " + createSchemaTries + ")", e);
                    }
                }

                // The key is cached only after the schema is written, so DoesPartitionExist stays
                // false for a database whose tables were never created.
                if (createdTheSchema)
                {
                    Log.Info("Caching partition key " + key);
                    using (new DebugStopwatch(Log, "GetOrInsertUniquePartitionKey"))
                    {
                        GetOrInsertUniquePartitionKey(key);
                    }
                    Log.Info(dbname, " is ready.");
                    return;
                }

                // After three schema failures on a database this call created, the database is
                // dropped with a fresh connection, because the creation connection has already
                // been disposed; the method then returns normally without caching the key.
                if (createdTheData)
                {
                    Log.Info("Unable to create schema for ", dbname, ", dropping database.");
                    using (var conn = GetDbConnectionUnchecked())
                    {
                        DropDatabase(key, conn);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the name as a parameter instead of splicing it into the SQL, and sends a null name
        /// as DBNull; a scalar of 0 means the database was found.
        /// </summary>
        protected bool DoesDatabaseExistOnServer(IDbConnection conn, string dbname)
        {
            using (var cmd = conn.CreateCommand())
            {
                Log.Debug("Checking if database ", dbname, " exists");
                cmd.CommandText = CheckIfDatabaseExistsSql;
                var param = cmd.CreateParameter();
                param.ParameterName = "@dbname";
                param.DbType = DbType.String;
                param.Value = (object)dbname ?? DBNull.Value;
                cmd.Parameters.Add(param);
                return (int)cmd.ExecuteScalar() == 0;
            }
        }

        public IReadOnlyDictionary<string, DbMeta> GetMetadata(T key)
        {
            return Actions.GetMetaData(key);
        }

        public abstract PartitionInfo<T> GetPartition(T key);
        public abstract IEnumerable<PartitionInfo<T>> GetAllPartitions();

        /// <summary>
        /// Creates the PartitionInfo that subclass caches store for a key; its metadata is fetched
        /// later, through GetMetadata, only when it is asked for.
        /// </summary>
        protected PartitionInfo<T> LoadDbVersion(T key)
        {
            return new PartitionInfo<T>(this, key);
        }

        /// <summary>
        /// Name of the script file next to the executing assembly; EnsurePartitionExists fills in
        /// its {dbname}, {dbdatapath} and {dblogpath} placeholders.
        /// </summary>
        protected abstract string CreateDbSqlFilename { get; }

        /// <summary>
        /// A query whose first column lists database names, which LoadAllPartitionsFromDb turns
        /// into keys.
        /// </summary>
        protected abstract string GetAllDatabasesSql { get; }

        private void WriteDbConfig(T key)
        {
        }

        public IPartitionActions<T> Actions { get; private set; }

        /// <summary>
        /// Runs the full batch list up to three times, stopping after the first round with no
        /// error. Errors are logged and never thrown, so after three failed rounds it returns with
        /// the database possibly still present.
        /// </summary>
        protected void DropDatabase(T key, IDbConnection conn)
        {
            if (DbConnectionManager.Instance.ConnectionCount > 1)
            {
                Console.WriteLine("Existing open connections!");
                DbConnectionManager.Instance.DumpState();
            }

            for (int i = 1; i <= 3; i++)
            {
                Log.Info("Killing active connections to ", key.Name, " and dropping (retry no. ", i, " of 3)");
                // This Replace is case-sensitive, which matches the lowercase placeholders in
                // DropDatabaseSql.
                var sql = DropDatabaseSql.Replace("{dbname}", key.Name);

                bool errorOccurred = false;

                // A failed batch does not stop the later batches in the same round; for example, a
                // failed kill step still lets DROP DATABASE run.
                foreach (var s in SplitBatchSqlCommand(sql))
                {
                    try
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            Log.Info("Now executing: ", s);
                            cmd.CommandText = s;
                            cmd.CommandTimeout = 900;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        errorOccurred = true;
                        Log.Error(e);
                    }
                }

                if (!errorOccurred)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Switches to information_schema, kills the other sessions on the database, then drops it.
        /// Each GO marks the end of a batch for SplitBatchSqlCommand.
        /// </summary>
        protected readonly string DropDatabaseSql = @"USE information_schema
GO

BEGIN NOT ATOMIC
FOR p IN (SELECT ID FROM information_schema.PROCESSLIST WHERE DB = '{dbname}' AND ID <> CONNECTION_ID()) DO KILL p.ID; END FOR;
END
GO

DROP DATABASE `{dbname}`
GO";

        protected readonly string DropDatabaseSql_FastTry = @"USE information_schema
GO

BEGIN NOT ATOMIC
FOR p IN (SELECT ID FROM information_schema.PROCESSLIST WHERE DB = '{dbname}' AND ID <> CONNECTION_ID()) DO KILL p.ID; END FOR;
END
GO

DROP DATABASE `{dbname}`
GO";

        protected List<T> LoadAllPartitionsFromDb()
        {
            return GetPartitionsForQuery(GetAllDatabasesSql);
        }

        /// <summary>
        /// Reads column 0 of each row as a name and converts it with CreatePartitionKeyFromName;
        /// the converted keys are not filtered, so whatever the conversion returns, null included,
        /// is added to the list.
        /// </summary>
        protected List<T> GetPartitionsForQuery(string query)
        {
            var list = new List<T>();

            using (var conn = GetDbConnectionUnchecked())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var pmuId = reader[0].ToString();
                            var partition = CreatePartitionKeyFromName(pmuId);
                            list.Add(partition);
                        }
                    }
                }
            }

            return list;
        }



        /// <summary>
        /// Splits a script into batches at lines that are just GO, ignoring case and surrounding
        /// spaces. Splitting on \n and \r separately and dropping empty entries handles \r\n
        /// endings and removes blank lines. Text after the last GO is not returned, so "A\nGO\nB"
        /// yields only "A" followed by a newline.
        /// </summary>
        private List<string> SplitBatchSqlCommand(string sql)
        {
            const string magicWord = "GO";

            var parsedCommands = new List<string>();

            var sb = new System.Text.StringBuilder();

            foreach (var line in sql.Split(new []{"\n", "\r"}, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.ToUpperInvariant().Trim() == magicWord)
                {
                    parsedCommands.Add(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.AppendLine(line);
                }
            }

            return parsedCommands;
        }


        /// <summary>
        /// IsPartitionInCache drives DoesPartitionExist, RemovePartitionFromCache is used when a
        /// cached database can't be reached, and GetOrInsertUniquePartitionKey caches a key once
        /// its database has been confirmed or created.
        /// </summary>
        protected abstract bool IsPartitionInCache(T key);
        protected abstract void RemovePartitionFromCache(T key);

        protected abstract PartitionInfo<T> GetOrInsertUniquePartitionKey(T key);

        public abstract void DestroyAllPartitionsChuckNorrisStyle();

        protected abstract T CreatePartitionKeyFromName(string name);

    }
}
