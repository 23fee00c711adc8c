/*
 * Holds the data layer's settings with their defaults: packet flush and batch limits for the
 * logger, SQL Server database options, default data and log folders, per-PMU folder entries, and
 * the SQLite database file path. The constructors create each nested group, so a new Settings
 * object already has both groups and the default paths filled in.
 */
using System.Collections.Generic;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Data;

namespace Obtarel.Pmu.Data {
    public class Settings : SettingsHelper<Settings> {
        public class GeneralSettings {
            public int MinNumberOfPacketsToEnqueueBeforeFlushing { get; set; }
            public int MaximumTimeBetweenFlushesInMs { get; set; }
            public int DefaultBatchSizeLimit { get; set; }
            public int MaxBatchSaveDurationInMs { get; set; }

            public GeneralSettings() {
                MinNumberOfPacketsToEnqueueBeforeFlushing = 20;
                MaximumTimeBetweenFlushesInMs = 5000;
                DefaultBatchSizeLimit = 100;
                MaxBatchSaveDurationInMs = 250;
            }
        }

        public class SqlServerSettings {
            public bool UseWeeklyDatabases { get; set; }
            public bool SeparateCacheDb { get; set; }
            private string _defaultSqlDataFilePath;

            public string DefaultSqlDataFilePath {
                get { return _defaultSqlDataFilePath; }
                // Null or empty throws. The stored value goes through EnsureEnd with a backslash,
                // like the other path setters here.
                set {
                    value.ThrowIfNullOrEmpty("DefaultSqlDataFilePath.value");
                    _defaultSqlDataFilePath = value.EnsureEnd("\\"); }
            }

            private string _defaultSqlLogFilePath;

            public string DefaultSqlLogFilePath {
                get { return _defaultSqlLogFilePath; }
                set {
                    value.ThrowIfNullOrEmpty("DefaultSqlLogFilePath.value");
                    _defaultSqlLogFilePath = value.EnsureEnd("\\"); }
            }

            private readonly List<PmuDbPathInfo> _sqlPathsByPMU = new List<PmuDbPathInfo>();

            /// <summary>
            /// Has no constructor default, so both aggregate paths stay null until set.
            /// </summary>
            private string _defaultAggrSqlDataFilePath;

            public string DefaultAggrSqlDataFilePath {
                get { return _defaultAggrSqlDataFilePath; }
                set {
                    value.ThrowIfNullOrEmpty("DefaultAggrSqlDataFilePath.value");
                    _defaultAggrSqlDataFilePath = value.EnsureEnd("\\"); }
            }

            private string _defaultAggrSqlLogFilePath;
            public string DefaultAggrSqlLogFilePath {
                get { return _defaultAggrSqlLogFilePath; }
                set { 
                    value.ThrowIfNullOrEmpty("DefaultAggrSqlLogFilePath.value");
                    _defaultAggrSqlLogFilePath = value.EnsureEnd("\\");
                }
            }

            /// <summary>
            /// Repairs the list on every read. An empty list gets one Invalid placeholder, and a
            /// list of two or more loses all invalid entries, but a single entry is kept even if
            /// invalid. For example, [placeholder, valid] reads as [valid]. Two invalid entries
            /// read as [], and the next read adds a placeholder again.
            /// </summary>
            public List<PmuDbPathInfo> SqlPathsByPMU {
                get {
                    if ( _sqlPathsByPMU.Count == 0 ) {
                        _sqlPathsByPMU.Add(PmuDbPathInfo.Invalid);
                    } else if ( _sqlPathsByPMU.Count > 1 ) {
                        _sqlPathsByPMU.RemoveAll(p => p.IsInvalid);
                    }
                    return _sqlPathsByPMU;
                }
            }

            public SqlServerSettings() {
                UseWeeklyDatabases = false;
                SeparateCacheDb = false;
                // These defaults pass the setter checks like any configured path.
                DefaultSqlDataFilePath =
                    @"M:\PLEASE-DEFINE-SQL-DATA-PATH-MANUALLY\SQL100\Data\Alvedex-Partitions\";
                DefaultSqlLogFilePath = @"N:\PLEASE-DEFINE-SQL-LOG-PATH-MANUALLY\SQL100\Logs\Alvedex\";
            }
        }

        public string SQLiteDbName { get; set; }

        public GeneralSettings Logger { get; set; }
        public SqlServerSettings SqlServer { get; set; }

        public Settings() {
            Logger = new GeneralSettings();
            SqlServer = new SqlServerSettings();
            SQLiteDbName = @"v:\ObtarelLogger\Db\obtarel.logger.db";
        }
    }
}
