/*
 * Moves a database's files to another folder by running its steps in a fixed order on one command
 * object. It switches to master, lists the files from sys.master_files, calls DetachDatabase,
 * grants access to the target folder, then moves each file and repoints it with ALTER DATABASE
 * MODIFY FILE, and calls AttachDatabase last. The helpers reuse that same command and clear its
 * parameters before and after each use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;

namespace Obtarel.Pmu.Data.Archiving
{
    public partial class DbFileArchiver
    {
        /// <summary>
        /// Takes the database offline, moves its data and log files into the target folder, points
        /// the database at the new paths and brings it online again. A failure is logged and
        /// reported through FailedArchiving, the database is brought back online, and false is
        /// returned.
        /// </summary>
        private bool MoveDataFile(Func<IDbConnection> connFactory, string dbName, string targetDataPath)
        {
            var watch = Stopwatch.StartNew();
            StartedArchiving?.Invoke(dbName);
            using (var cnn = connFactory())
            using (var cmd = cnn.CreateCommand())
            {
                try
                {
                    UseMaster(cmd);
                    // The list is read before DetachDatabase; each entry is moved by its physical
                    // path and repointed by its logical name.
                    var files = GetDataFiles(cmd, dbName);
                    DetachDatabase(cmd, dbName);
                    GrantAccess(cmd, targetDataPath);
                    foreach (var file in files)
                    {
                        // Only the folder changes: D:\Data\pmu.mdf moved to E:\Archive becomes
                        // E:\Archive\pmu.mdf.
                        var target = Path.Combine(targetDataPath, Path.GetFileName(file.PhysicalName));
                        Log.Info("Moving ", file.PhysicalName, " to ", target);
                        // File.Move throws if the target file already exists, which leads to the
                        // catch block.
                        File.Move(file.PhysicalName, target);
                        // Each file is repointed right after its move, so the catalog matches the
                        // files moved so far if a later step throws.
                        SetFilePath(cmd, dbName, file.LogicalName, target);
                    }
                    AttachDatabase(cmd, dbName);
                    FinishedArchiving?.Invoke(dbName, watch.Elapsed);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error("Archiving " + dbName + " failed", ex);
                    FailedArchiving?.Invoke(dbName, ex.Message, watch.Elapsed);
                    try
                    {
                        // The reattach failure is only logged, so the method still reports the
                        // first error and returns false.
                        AttachDatabase(cmd, dbName);
                    }
                    catch (Exception attachEx)
                    {
                        Log.Error("Could not bring " + dbName + " online again", attachEx);
                    }
                    return false;
                }
            }
        }

        private List<DataFile> GetDataFiles(IDbCommand cmd, string dbName)
        {
            // A name with no database gives DB_ID NULL, so no rows come back and the loop above
            // moves nothing.
            SetCommandText(cmd, "SELECT name, physical_name, type_desc FROM sys.master_files WHERE database_id = DB_ID(@db)");
            cmd.Parameters.Clear();
            AddParameter(cmd, "@db", dbName);
            var files = new List<DataFile>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    files.Add(new DataFile(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }
            cmd.Parameters.Clear();
            return files;
        }

        private void SetFilePath(IDbCommand cmd, string dbName, string logicalName, string path)
        {
            // ALTER DATABASE takes no parameters for names, so the statement is built in SQL.
            // QUOTENAME brackets the database and logical names, and REPLACE doubles quotes in the
            // path: C:\a'b becomes C:\a''b.
            SetCommandText(cmd, "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' MODIFY FILE (NAME = ' + QUOTENAME(@logical)"
                                + " + N', FILENAME = N''' + REPLACE(@path, N'''', N'''''') + N''')'; EXEC (@sql)");
            // Drops the parameters left by the previous step on the shared command.
            cmd.Parameters.Clear();
            AddParameter(cmd, "@db", dbName);
            AddParameter(cmd, "@logical", logicalName);
            AddParameter(cmd, "@path", path);
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
        }

        private static void AddParameter(IDbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            cmd.Parameters.Add(parameter);
        }
    }
}
