/*
 * Finds the SQL Server databases that hold PMU data for a date range and moves each one to a
 * target folder. ArchiveFiles logs the request, checks that the folder exists and asks
 * GetAlvedexDatabases for the database names. GetAlvedexDatabases lists the names through
 * FindPmuMonthDatabases, once for each partition prefix. Each name is then passed to MoveDataFile.
 * The smaller helpers set command text with a debug log, run statement batches, escape bracketed
 * identifiers, switch a database between offline and online, and grant the server's service
 * account access to a folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Obtarel.Collections;
using Obtarel.Extensions;
using System.Threading;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Data.Partitioning;
using NHibernate;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Configuration;
// ReSharper disable InconsistentlySynchronizedField
// ReSharper disable PossibleMultipleEnumeration

namespace Obtarel.Pmu.Data.Archiving
{
    public partial class DbFileArchiver
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DbFileArchiver));

        /// <summary>
        /// Used only to open the session that brackets the database listing in ArchiveFiles.
        /// </summary>
        private readonly IRepoFactory _repoFactory;

        /// <summary>
        /// One physical file of a database: its logical name, its path on disk and its type; IsLog
        /// is true for any type other than "ROWS".
        /// </summary>
        private class DataFile
        {
            public readonly string LogicalName;
            public readonly string PhysicalName;
            public readonly string Type;

            public bool IsLog => Type != "ROWS";

            public DataFile(string logical, string physical, string type)
            {
                LogicalName = logical;
                PhysicalName = physical;
                Type = type;
            }
        }

        public DbFileArchiver(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
        }

        /// <summary>
        /// A null pmus means every PMU; otherwise only databases whose parsed PmuId is in pmus are
        /// selected.
        /// </summary>
        public void ArchiveFiles(Range<DateTime> rangeToArchive, string targetDataPath, IEnumerable<int> pmus = null)
        {
            // A start before 2000 only changes the log wording to "older than End"; the selection
            // below still uses the full range.
            if (rangeToArchive.Start < new DateTime(2000, 1, 1))
            {
                Log.Info("Sql files for " + (pmus == null ? "all pmus" : "pmus " + pmus.StringJoin(',')) + " older than " + rangeToArchive.End.ToSortableUTCString(false) + " will be archived");
            }
            else
            {
                Log.Info("Sql files for " + (pmus == null ? "all pmus" : "pmus " + pmus.StringJoin(',')) + " in " + rangeToArchive.Project(r => r.ToSortableUTCString(false)) + " will be archived");
            }

            // A missing target folder ends the call after an error log, before any database is
            // queried.
            if (!Directory.Exists(targetDataPath))
            {
                Log.Error("Target folder ", targetDataPath, " does not exist");
                return;
            }

            List<string> basesToMove;
            using (var sess = _repoFactory.OpenSession() as NhSessionWrapper)
            {
                var cnn = sess.CommonSession.NhSession.Connection;
                basesToMove = GetAlvedexDatabases(SessionManager.Instance.GetCommonDbConnection, rangeToArchive, pmus);
            }

            // Only names for which MoveDataFile returns true are counted; a false result does not
            // stop the loop.
            var movedCount = 0;
            foreach (var dbName in basesToMove)
            {
                if (MoveDataFile(SessionManager.Instance.GetCommonDbConnection, dbName, targetDataPath))
                    movedCount++;
            }

            Log.Info(movedCount + " database(s) were moved successfully");
        }

        public event Action<String> StartedArchiving;
        public event Action<String, TimeSpan> FinishedArchiving;
        public event Action<String, String, TimeSpan> FailedArchiving;

        /// <summary>
        /// Collects names from the measurement prefix and its alternative, the misc prefix, and the
        /// aggregate prefixes, in that order, into one list.
        /// </summary>
        private List<string> GetAlvedexDatabases(Func<IDbConnection> connFactory, Range<DateTime> range, IEnumerable<int> pmus = null)
        {
            var toMove = new List<string>();
            var pmusHash = pmus != null ? new HashSet<int>(pmus) : null;
            var measKeyMgr = SessionManager.Instance.MeasPartitionManager.KeyManager;
            var miscKeyMgr = SessionManager.Instance.MiscDataPartitionManager.KeyManager;
            var aggrKeyMgr = SessionManager.Instance.AggrPartitionManager.KeyManager;

            using (var cnn = connFactory())
            using (var cmd = cnn.CreateCommand())
            {
                // Ten minutes, because listing runs against master.sys.databases on the shared
                // command.
                cmd.CommandTimeout = 600;
                cmd.CommandType = CommandType.Text;

                // Only the DateTag of these keys is used, and createIfNeeded is false so that
                // computing a bound does not create a partition.
                var yearMonthFrom = measKeyMgr.GetKey(1, range.Start.Ticks, false).DateTag;
                var yearMonthTo = measKeyMgr.GetKey(1, range.End.Ticks, false).DateTag;

                // FindPmuMonthDatabases is a lazy iterator, so its query only runs here; AddRange
                // reads it to the end, which disposes the reader before the next call reuses the
                // same command.
                toMove.AddRange(FindPmuMonthDatabases(cmd, pmusHash, yearMonthFrom, yearMonthTo, measKeyMgr.DataBasePrefix, s => measKeyMgr.GetKey(s)));
                toMove.AddRange(FindPmuMonthDatabases(cmd, pmusHash, yearMonthFrom, yearMonthTo, measKeyMgr.DataBaseAlternativePrefix, s => measKeyMgr.GetKey(s)));

                var yearMonthFrom2 = measKeyMgr.GetKey(1, range.Start.Ticks, false).DateTag;
                var yearMonthTo2   = miscKeyMgr.GetKey(1, range.End.Ticks, false).DateTag;

                toMove.AddRange(FindPmuMonthDatabases(cmd, pmusHash, yearMonthFrom2, yearMonthTo2, miscKeyMgr.DataBasePrefix, s => miscKeyMgr.GetKey(s)));

                // When the aggregate manager is the same instance as the measurement manager, its
                // prefixes would list the same databases again, so they are scanned only when it
                // is a different instance.
                if (!ReferenceEquals(SessionManager.Instance.MeasPartitionManager, SessionManager.Instance.AggrPartitionManager))
                {
                    var yearMonthFrom3 = measKeyMgr.GetKey(1, range.Start.Ticks, false).DateTag;
                    var yearMonthTo3 = aggrKeyMgr.GetKey(1, range.End.Ticks, false).DateTag;

                    toMove.AddRange(FindPmuMonthDatabases(cmd, pmusHash, yearMonthFrom3, yearMonthTo3, aggrKeyMgr.DataBasePrefix, s => aggrKeyMgr.GetKey(s)));
                    toMove.AddRange(FindPmuMonthDatabases(cmd, pmusHash, yearMonthFrom3, yearMonthTo3, aggrKeyMgr.DataBaseAlternativePrefix, s => aggrKeyMgr.GetKey(s)));
                }
            }

            return toMove;
        }

        /// <summary>
        /// Lists databases whose name starts with matchString, parses each name into a key with
        /// keyGetter, and yields those whose PMU is selected and whose DateTag lies in the
        /// inclusive range from yearMonthFrom to yearMonthTo; with bounds 10 and 12, tags 10, 11
        /// and 12 pass.
        /// </summary>
        private IEnumerable<string> FindPmuMonthDatabases(IDbCommand cmd, HashSet<int> pmusHash, int yearMonthFrom, int yearMonthTo, string matchString, Func<string, PmuTimePartitionKey> keyGetter)
        {
            SetCommandText(cmd, "SELECT name FROM master.sys.databases WHERE (name like @prefix + N'%')");
            // Parameters are cleared because the same command object is reused for every prefix.
            cmd.Parameters.Clear();
            var prefixParam = cmd.CreateParameter();
            prefixParam.ParameterName = "@prefix";
            // A null prefix is sent as DBNull, so the pattern becomes NULL and no rows match.
            prefixParam.Value = (object)matchString ?? DBNull.Value;
            cmd.Parameters.Add(prefixParam);

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var dbName = reader.GetString(0);
                    var key = keyGetter(dbName);
                    if ((pmusHash == null || pmusHash.Contains(key.PmuId))
                        && key.DateTag >= yearMonthFrom
                        && key.DateTag <= yearMonthTo)
                    {
                        yield return dbName;
                    }
                }
            }
        }     

        /// <summary>
        /// Gives the database engine's own service account (NT SERVICE\MSSQLSERVER, or
        /// NT SERVICE\MSSQL$name for a named instance) access to the folder, so it can open the
        /// moved files; no other account gains access.
        /// </summary>
        private void GrantAccess(IDbCommand cmd, string fullPath)
        {
            SetCommandText(cmd, "SELECT @@SERVICENAME");
            var service = (string)cmd.ExecuteScalar();
            // The default instance reports MSSQLSERVER, which is used as it is; any other name
            // gets the "MSSQL$" prefix.
            var account = new System.Security.Principal.NTAccount("NT SERVICE", service == "MSSQLSERVER" ? service : "MSSQL$" + service);
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            var dSecurity = dInfo.GetAccessControl();
            // The inheritance flags pass the rule on to files and subfolders created later in the
            // folder.
            dSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(account, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Every statement is logged at debug level before it is set on the command.
        /// </summary>
        private void SetCommandText(IDbCommand cmd, string txt)
        {
            Log.Debug("Sql: ", txt);
            cmd.CommandText = txt;
        }

        /// <summary>
        /// Statements run one at a time in the given order, so an exception skips the remaining
        /// ones.
        /// </summary>
        private void RunCommands(IDbCommand cmd, IEnumerable<string> commands)
        {
            cmd.CommandTimeout = 600;
            cmd.CommandType = CommandType.Text;
            foreach (var txt in commands)
            {
                SetCommandText(cmd, txt);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Doubles each closing bracket so the name stays inside its [ ] quotes; for example, a]b
        /// becomes [a]]b]. A null name stays null.
        /// </summary>
        private static string EscapeIdentifier(string name) => name?.Replace("]", "]]");

        private void AttachDatabase(IDbCommand cmd, string dbName)
        {
            RunCommands(cmd, new[]
            {
                $"ALTER DATABASE [{ EscapeIdentifier(dbName) }] SET MULTI_USER", 
                $"ALTER DATABASE [{ EscapeIdentifier(dbName) }] SET ONLINE",
            });
        }

        /// <summary>
        /// SINGLE_USER WITH ROLLBACK IMMEDIATE first rolls back and disconnects other sessions, so
        /// the following OFFLINE does not wait on them; AttachDatabase runs the reverse pair.
        /// </summary>
        private void DetachDatabase(IDbCommand cmd, string dbName)
        {
            RunCommands(cmd, new[]
            {
                $"ALTER DATABASE [{ EscapeIdentifier(dbName) }] SET SINGLE_USER WITH ROLLBACK IMMEDIATE",
                $"ALTER DATABASE [{ EscapeIdentifier(dbName) }] SET OFFLINE WITH ROLLBACK IMMEDIATE",
            });
        }

        /// <summary>
        /// Switches the connection's current database to master.
        /// </summary>
        private void UseMaster(IDbCommand cmd)
        {
            SetCommandText(cmd, "USE MASTER");
            cmd.CommandTimeout = 600;
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }
    }
}
