/*
 * Collects log4net events in an in-memory appender and, on a low-priority background thread,
 * drains them at a fixed poll interval and hands them to subscribers both as the raw event array
 * and as merged text. Start attaches the appender through BasicConfigurator and launches the
 * thread. Stop clears _logWatching and signals _notifyLogWatchEvent so the loop leaves its wait at
 * once, then joins the thread for up to three seconds. Dispose runs Stop under _disposeLock and
 * then disposes the wait handle, after which Stop does nothing. The loop raises both events on the
 * watcher thread.
 */
using System;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Obtarel.Threading;

namespace Obtarel.Log4Net {
    /// <summary>
    /// Monitors Log4Net events on a background thread and fires an event with a string representation of the logs.
    /// </summary>
    /// <remarks>
    /// Log watching was implemented for developers that don't have access to the console and have no other way
    /// to see the messages produced by <see cref="log4net"/>.
    /// The idea is that via reflection some class ("UI") discovers this class and asks it to start watching the logs.
    /// The UI can print the logs in some window, or it can ignore the logs if this is a production release.
    /// Either way, the instance doesn't need to know.
    /// <para />
    /// Why did I write this when there are zillion ways to get log4net to output logs?
    /// Because this way I can load arbitrary assembly and read it's logs completely independently.I can view all process
    /// logs without explicit configuration from developer.
    /// <para />
    /// <para><see cref="BasicConfigurator"/> configuration is used.</para>
    /// </remarks>
    public class BackgroundLogWatcher : IDisposable {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BackgroundLogWatcher));

        private readonly int _pollIntervalMs;
        /// <summary>
        /// Signalled by Stop so a pending WaitOne in LogWatcher returns before the poll interval
        /// has elapsed.
        /// </summary>
        private readonly AutoResetEvent _notifyLogWatchEvent = new AutoResetEvent(false);
        /// <summary>
        /// The constructor always overwrites this default, using Info when it is given null.
        /// </summary>
        private readonly Level _threshold = Level.Info;
        /// <summary>
        /// Reused text buffer for MergeLogStrings, which only the watcher thread calls.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder(32768);
        /// <summary>
        /// Serialises Stop and Dispose so the thread is stopped and the wait handle disposed only
        /// once.
        /// </summary>
        private readonly object _disposeLock = new object();

        private ThreadSafeMemoryAppender _logAppender;
        /// <summary>
        /// Loop condition read by the watcher thread and written by other threads; volatile so the
        /// loop sees the change without taking a lock.
        /// </summary>
        private volatile bool _logWatching;
        private Thread _logWatchThread;
        private bool _disposed;

        public BackgroundLogWatcher(int? pollIntervalMs = null, Level threshold = null) {
            // With null the loop polls every 250 ms.
            _pollIntervalMs = pollIntervalMs ?? 250;
            _threshold = threshold ?? Level.Info;
        }

        /// <summary>
        /// Configure <see cref="BasicConfigurator"/> if needed and stsart bakground thread monitoring
        /// logs written via Log4net.
        /// </summary>
        /// <remarks>
        /// Log4Net logs are fetched from a thread-safe collection in another thread with
        /// a poll interval.
        /// </remarks>
        public void Start() {
            ConfigureLogger();
        }

        public void Stop() {
            lock (_disposeLock) {
                if (_disposed) {
                    return;
                }

                // Cleared before the event is set so the woken loop sees false and exits instead
                // of polling again.
                _logWatching = false;
                _notifyLogWatchEvent.Set();

                try {
                    if (_logWatchThread != null && _logWatchThread.IsAlive) {
                        // Waits up to 3000 ms for the loop to end; if JoinSafe returns false the
                        // thread is aborted.
                        if (!_logWatchThread.JoinSafe(3000)) {
                            _logWatchThread.Abort();
                        }

                        _logWatchThread = null;
                    }
                } catch {
                }

                // Detaches the appender from the root logger so it no longer gathers events.
                if (_logAppender != null) {
                    var hierarchy = LogManager.GetRepository(typeof(BackgroundLogWatcher).Assembly) as Hierarchy;
                    hierarchy?.Root.RemoveAppender(_logAppender);
                }
            }
        }

        private void ConfigureLogger() {
            _logAppender = new ThreadSafeMemoryAppender();
            _logAppender.Threshold = _threshold;
            // BasicConfigurator adds the appender to the root logger, so every logger in the
            // process at or above the threshold feeds it.
            BasicConfigurator.Configure(_logAppender);
            // Set before the thread starts so the loop's first check passes.
            _logWatching = true;
            _logWatchThread = ThreadManager.CreateNew(LogWatcher, "BackgroundLogWatcher");
            // A background thread at lowest priority does not keep the process alive and yields to
            // application work.
            _logWatchThread.IsBackground = true;
            _logWatchThread.Priority = ThreadPriority.Lowest;
            _logWatchThread.Start();
        }

        private void LogWatcher() {
            while (_logWatching) {
                try {
                    // Takes the events gathered since the last poll.
                    var events = _logAppender.DequeueEvents();
                    if (!_logWatching) { //!!! Stop was called while we were waiting for messages
                        break;
                    }

                    // Empty polls raise nothing, and text is formatted only when NewLogsAvailable
                    // has subscribers.
                    if (events != null && events.Length != 0) {
                        if (NewLogEventsAvailable != null) {
                            OnNewLogEventsAvailable(events);
                        }

                        if (NewLogsAvailable != null) {
                            var s = MergeLogStrings(events);
                            OnNewLogsAvailable(s);
                        }
                    }
                } catch {
                }

                // Returns before waiting, so a Stop that arrives while handlers run ends the
                // thread without another wait.
                if (!_logWatching) {
                    return;
                }

                // Sleeps for the poll interval, or less when Stop sets the event.
                _notifyLogWatchEvent.WaitOne(_pollIntervalMs);
            }
        }

        /// <summary>
        /// Occurs when some log lines are available.
        /// </summary>
        /// <remarks>
        /// Subscribers don't need to be thread-safe 
        /// </remarks>
        public event Action<string> NewLogsAvailable;

        protected virtual void OnNewLogsAvailable(string s) {
            NewLogsAvailable?.Invoke(s);
        }

        /// <summary>
        /// Occurs when new log events are available.
        /// </summary>
        /// <remarks>
        /// Subscribers don't need to be thread-safe 
        /// </remarks>
        public event Action<LoggingEvent[]> NewLogEventsAvailable;

        protected virtual void OnNewLogEventsAvailable(LoggingEvent[] events) {
            NewLogEventsAvailable?.Invoke(events);
        }

        private string MergeLogStrings(LoggingEvent[] evts) {
            // Setting Length to 0 clears the text but keeps the buffer; a capacity above 35000 is
            // cut back to 32768 so one large batch does not keep its memory.
            sb.Length = 0;

            if (sb.Capacity > 35000) {
                sb.Capacity = 32768;
            }

            foreach (var evt in evts) {
                sb.AppendFormat("{0:HH:mm:ss.fff}", evt.TimeStamp);
                sb.Append("[T");
                // Pads one-character thread names so "7" becomes "[T07]" and one- and two-digit
                // IDs line up.
                if (evt.ThreadName.Length == 1) {
                    sb.Append('0');
                }

                sb.Append(evt.ThreadName);
                sb.Append("]");
                var loggerName = evt.LoggerName;
                var lastDotIndex = loggerName.LastIndexOf('.');
                // Keeps only the text after the last dot, so "Obtarel.Log4Net.Foo" gives "Foo"; a
                // name with no dot or ending in a dot stays whole.
                if (lastDotIndex >= 0 && lastDotIndex < loggerName.Length - 1) {
                    loggerName = loggerName.Substring(lastDotIndex + 1);
                }

                sb.Append(loggerName);
                sb.Append(": ");
                // Gives lines such as "14:03:07.125[T07]Foo: message".
                sb.AppendLine(evt.RenderedMessage);
                if (evt.ExceptionObject != null) {
                    sb.Append("   Exception: \"");
                    sb.Append(evt.ExceptionObject.Message);
                    sb.AppendLine("\"");
                    sb.AppendLine(evt.ExceptionObject.StackTrace);
                    if (evt.ExceptionObject.InnerException != null) {
                        sb.Append("   Inner Exception: \"");
                        sb.Append(evt.ExceptionObject.InnerException.Message);
                        sb.AppendLine("\"");
                        sb.AppendLine(evt.ExceptionObject.InnerException.StackTrace);
                    }
                }

                // Once the text passes 32000 characters, everything gathered for this batch is
                // replaced by one warning line and the remaining events are left out of the text.
                if (sb.Length > 32000) {
                    sb.Length = 0;
                    sb.AppendLine("WARNING! Log file is growing too fast");
                    break;
                }
            }

            return sb.ToString();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (_disposed) {
                return;
            }

            // Disposal with disposing false returns without stopping the thread.
            if (!disposing) {
                return;
            }

            lock (_disposeLock) {
                if (_disposed) {
                    return;
                }

                // Stop takes _disposeLock again; Monitor locks are reentrant, and _disposed is
                // still false here, so Stop runs in full.
                Stop();
                // Disposed only after Stop has joined or aborted the thread that waits on it.
                _notifyLogWatchEvent.Dispose();
                _disposed = true;
            }
        }
    }
}
