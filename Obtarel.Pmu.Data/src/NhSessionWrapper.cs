/*
 * Keeps one lazily opened common session and a cache of sessions keyed by partition, each opened
 * on first request and then reused. Both kinds are created with double-checked locking: the common
 * session under the timed dispose lock, and partition sessions under a lock object shared per key.
 * Each new session registers a Disposed handler that drops it from the wrapper only if it is still
 * the stored instance. Dispose sets the disposed flag under the dispose lock, disposes the common
 * session and every cached session, and then clears both dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Configuration;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Data
{
    class NhSessionWrapper : IRepoSession
    {
        private SessionManager _sm;

        internal IRepositorySession CommonSession
        {
            get
            {
                // The field is read once into a local so that the usual path, where a session
                // already exists, takes no lock.
                var result = _commonSession;
                if (result == null)
                {
                    if (_disposed)
                        return null;

                    using (_disposeLock.Acquire())
                    {
                        // This second check is needed because another thread may have disposed the
                        // wrapper or created the session while this one waited for the lock.
                        if (_disposed)
                            return null;

                        result = _commonSession;
                        if (result != null)
                            return result;

                        using (new DebugStopwatch(LogDetailed, "Creating new common session"))
                        {
                            result = _commonSession = new NhRepositorySession(_sm.OpenCommonSession());

                            // The handler clears the field only while it still points at this
                            // session, so disposing an older session cannot drop a newer one that
                            // replaced it.
                            result.Disposed += session =>
                            {
                                using (_disposeLock.Acquire())
                                {
                                    if (_commonSession == result)
                                    {
                                        _commonSession = null;
                                    }
                                }
                            };
                        }
                        LogDebug("Common session created.");
                    }
                }

                return result;
            }
        }

        #region Session dictionary

        private ConcurrentDictionary<IPartitionKey, IRepositorySession> _sessions
            = new ConcurrentDictionary<IPartitionKey, IRepositorySession>();
        private readonly ConcurrentDictionary<IPartitionKey, object> _sessionInitLocks
            = new ConcurrentDictionary<IPartitionKey, object>();

        private object GetPartitionInitLock(IPartitionKey key)
        {
            // Every caller for the same key gets the same stored object, so creation and removal
            // for that partition are serialized, while other partitions are not blocked.
            return _sessionInitLocks.GetOrCreate(key, new object());
        }

        /// <summary>
        /// The returned session is not cached or tracked here, so the caller owns it and must
        /// dispose it.
        /// </summary>
        public IRepositorySession GetNewSessionForPartition<T>(T key, IPartitionManager<T> partitionMgr) where T : IPartitionKey
        {
            return partitionMgr.OpenRepoSession(key);
        }

        /// <summary>
        /// Method is cached! Not recommended for temporary repository sessions (long-running)
        /// </summary>
        internal IRepositorySession GetCachedSessionForPartition<T>(T key, IPartitionManager<T> partitionMgr)
            where T : IPartitionKey
        {
            return GetCachedSessionForPartition(key, partitionMgr.OpenRepoSession);
        }

        private IRepositorySession GetCachedSessionForPartition<T>(T key, Func<T, IRepositorySession> repoGetter)
            where T : IPartitionKey
        {
            if (_disposed)
                return null;

            IRepositorySession cachedSession;
            if (_sessions.TryGetValue(key, out cachedSession))
                return cachedSession;

            // The lookup is repeated under the per-key lock because another thread may have stored
            // a session after the first lookup, and opening a second one would waste a session.
            lock (GetPartitionInitLock(key))
            {
                if (_sessions.TryGetValue(key, out cachedSession))
                    return cachedSession;

                using (new DebugStopwatch(LogDetailed, "Creating new session for " + key))
                {
                    cachedSession = repoGetter(key);

                    // A null result is not cached, so a later call for the same key tries to open
                    // the session again.
                    if (cachedSession != null)
                    {
                        cachedSession.Disposed += sender =>
                        {
                            // The same per-key lock as creation is taken, and the session is
                            // removed only if it is still the instance stored for the key.
                            lock (GetPartitionInitLock(key))
                            {
                                if (_sessions.GetOrDefault(key) == sender)
                                {
                                    _sessions.TryRemove(key);
                                }
                                else
                                {
                                    Log.Warn(_wrapperId, ": Repo session ", key, " disposed, but there was another instance in the dictionary");
                                }
                            }
                        };
                        if (Log.IsDebugEnabled)
                            LogDebug(typeof(T).Name, " - ", key.ToString(), " created.");

                        // The session is stored only after its handler is attached, so a dispose
                        // at any later point removes it from the dictionary.
                        _sessions[key] = cachedSession;

                        // Dispose may have emptied the dictionary before this session was stored.
                        if (_disposed)
                        {
                            cachedSession.Dispose();
                            return null;
                        }
                    }
                    else
                    {
                        if (Log.IsDebugEnabled)
                            LogDebug(typeof(T).Name, " - ", key.ToString(), " is null (partition doesn't exist?)");
                    }
                }
            }

            return cachedSession;
        }
        #endregion


        #region IDisposable
        #region Logging consts
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(NhSessionWrapper));
        private static readonly log4net.ILog LogDetailed = log4net.LogManager.GetLogger("Obtarel.Pmu.Data.NhSessionWrapperDetailed");
        #endregion

        private static int _sessionWrapperCounter;
        private readonly string _wrapperId;
        
        private readonly TimedLock _disposeLock = new TimedLock("NhSessionWrapper");
        private IRepositorySession _commonSession;
        private readonly IRepoFactory _parentFactory;


        private volatile bool _disposed;

        public NhSessionWrapper(SessionManager sm, IRepoFactory parentFactory)
        {
            var count = Interlocked.Increment(ref _sessionWrapperCounter);

            // The low byte comes from the counter and the upper 24 bits from a random value, OR-ed
            // together; for example, count 5 with random bits 0x12345600 gives "NHSW_12345605".
            _wrapperId = "NHSW_" + unchecked(count | (int)(StaticRandom.Next() & 0xFFFFFF00L)).ToString("X8");

            if (Log.IsDebugEnabled)
            {
                // The static counter is read again here, so another thread may already have
                // changed the logged value.
                LogDebug("New NhSessionWrapper created (", _wrapperId, "), global counter: ", _sessionWrapperCounter.ToString());
            }
            _sm = sm;
            _parentFactory = parentFactory;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void LogDebug(string message)
        {
            if (Log.IsDebugEnabled)
                Log.Debug(_wrapperId + ": " + message);
        }

        /// <summary>
        /// Fragments are joined in a pooled builder only when debug logging is on, so disabled
        /// logging costs no string building.
        /// </summary>
        private void LogDebug(params string[] messages)
        {
            if (Log.IsDebugEnabled)
            {
                using (var so = StringBuilderPool.GetPooledObject1k("LogDebug"))
                {
                    var sb = so.Object;
                    sb.Append(_wrapperId);
                    sb.Append(": ");
                    for (int i = 0; i < messages.Length; i++)
                        sb.Append(messages[i]);
                    Log.Debug(sb.ToString());
                }
            }
        }

        public IRepoFactory Parent
        {
            get { return _parentFactory; }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose call does any work; the false path returns at once.
            if (!disposing)
                return;
            // This unlocked check lets repeated Dispose calls return without taking the lock; the
            // check is repeated under the lock at 222.
            if (_disposed)
                return;
            LogDebug("Disposing NhSessionWrapper");

            int newCount;
            using (_disposeLock.Acquire())
            {
                if (_disposed)
                    return;

                // The flag is set before the sessions are disposed, so concurrent getters see it
                // and stop creating new sessions.
                _disposed = true;

                if (_commonSession != null)
                    _commonSession.Dispose();

                if (_sessions != null)
                {
                    foreach (var s in _sessions.Values)
                    {
                        // Disposing each session fires its Disposed handler, which takes the
                        // per-key lock and may try to remove its own entry while this loop is
                        // running.
                        s.Dispose();
                    }
                    _sessions.Clear();
                }

                // The lock objects are cleared along with the sessions, so the wrapper holds no
                // per-key state after disposal.
                _sessionInitLocks.Clear();
            }

            // The decrement happens outside the lock because Interlocked already makes the update
            // atomic.
            newCount = Interlocked.Decrement(ref _sessionWrapperCounter);

            if (Log.IsDebugEnabled)
                LogDebug("NhSessionWrapper ", _wrapperId, " disposed, new count is ", newCount.ToString());

            // The call tells the runtime that no finalizer needs to run for this object once it
            // has been explicitly disposed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
