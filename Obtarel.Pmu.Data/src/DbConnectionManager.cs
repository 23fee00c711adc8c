/*
 * Counts the DbConnection objects passed to CreateWrapper and tracks each one in a concurrent map,
 * from registration until its Disposed event fires. CreateWrapper raises the live count and the
 * high-water mark, stores a tracking entry and subscribes to Disposed. Connection_Disposed
 * unsubscribes, removes the entry and lowers the count. DumpState reads the map and logs entries
 * older than a threshold. Access goes through the static Instance.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Pmu.Data
{
    internal class DbConnectionManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DbConnectionManager));

        public static DbConnectionManager Instance => _instance;

        private static readonly DbConnectionManager _instance = new DbConnectionManager();

        /// <summary>
        /// Keyed by the connection object. Entries are added only in CreateWrapper and removed in
        /// Connection_Disposed or on re-registration.
        /// </summary>
        private ConcurrentDictionary<System.Data.Common.DbConnection, DbConnectionTrackingInfo> _connections =
            new ConcurrentDictionary<System.Data.Common.DbConnection, DbConnectionTrackingInfo>();

        /// <summary>
        /// High-water mark of _connectionCounter. It is only ever raised, never lowered.
        /// </summary>
        private int _maxConnectionCounter;
        private int _connectionCounter;

        public int ConnectionCount => _connectionCounter;

        public IDbConnection CreateWrapper(IDbConnection connection)
        {
            connection.ThrowIfNull(nameof(connection));

            var safeConn = connection as System.Data.Common.DbConnection;
            if (safeConn == null)
            {
                throw new ArgumentException("connection must be a DbConnection");
            }

            DbConnectionTrackingInfo info = null;
            // A connection registered twice has its old entry and Disposed handler dropped first,
            // so the handler is not subscribed twice.
            if (_connections.TryGetValue(safeConn, out info))
            {
                Log.Error("This connection is already in the list: ", info.ToString());
                DetachHandlers(safeConn);
                _connections.TryRemove(safeConn);
            }

            // The new count also becomes the entry's id. For example, a third live connection gets
            // id 3 even if earlier ids were 1 and 5.
            var cnt = Interlocked.Increment(ref _connectionCounter);
            InterlockedExt.ExchangeIfGreaterThan(ref _maxConnectionCounter, cnt);
            info = new DbConnectionTrackingInfo(cnt);

            _connections[safeConn] = info;
            AttachHandlers(safeConn);

            Log.Debug("Connection created: '", info.Id, "', current cnt = ", cnt, ", max = ", _maxConnectionCounter);
            // Returns the caller's own object unchanged. Tracking happens only through the map and
            // the event subscription.
            return connection;
        }

        private void AttachHandlers(System.Data.Common.DbConnection conn)
        {
            conn.Disposed += Connection_Disposed;
        }

        private void DetachHandlers(System.Data.Common.DbConnection conn)
        {
            conn.Disposed -= Connection_Disposed;
        }

        private void Connection_Disposed(object sender, EventArgs args)
        {
            var conn = sender as System.Data.Common.DbConnection;
            // Unsubscribes before the lookup, so the handler is detached even when the entry is
            // missing.
            DetachHandlers(conn);

            DbConnectionTrackingInfo info = null;
            if (!_connections.TryRemove(conn, out info))
            {
                Log.Error("Unknown connection disposed - no tracking information available!");
                return;
            }

            var cnt = Interlocked.Decrement(ref _connectionCounter);
            Log.Debug("Connection disposed: '", info.Id, "', current connection count is ", cnt);
        }

        public void DumpState(double olderThanSeconds = 10.0d)
        {
            // The default threshold is 10 seconds. A threshold of 0 or less matches every tracked
            // connection.
            var connections = _connections.Values.Where(c => c.TimeCreatedUTC.SecondsElapsed() >= olderThanSeconds).ToList();

            if (connections.Count == 0) return;

            var sb = new StringBuilder();
            sb.Append("Long lived active connections");
            // With 10 the header reads "Long lived active connections(older than 10s): N". With 0
            // or less only ": N" is appended.
            sb.Append(olderThanSeconds > 0 ? "(older than {0}s): ".FormatWith(olderThanSeconds) : ": ");
            sb.AppendLine(connections.Count.ToString());

            foreach (var c in connections)
            {
                sb.AppendLine(c.ToString());
            }

            var str = sb.ToString();
            Log.Info(str);
        }
    }
}
