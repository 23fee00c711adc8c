/*
 * Watches one socket on a 30-second timer and raises SocketClosed, then disposes itself, once the
 * socket no longer reports Connected. Callers call Reset on each send and receive, and a tick that
 * comes less than 15 seconds after the last Reset skips the check, so only idle sockets are
 * probed. Ticks begin only after Start is called. While a check runs the timer is stopped, and it
 * is restarted only if that check did not dispose the poller.
 */
using System;
using System.ComponentModel;
using log4net;
using Obtarel.Connections;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Connections.Ports.TcpServer
{
    public class SocketStatusPoller : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (SocketStatusPoller));

        /// <summary>
        /// Fires every 30 seconds, twice the 15-second idle threshold used below.
        /// </summary>
        private readonly Timer _timer;
        private readonly ISocketInfo _socketInfo;

        private volatile bool _disposing;
        private volatile bool _disposed;

        /// <summary>
        /// Serializes checks so that two overlapping ticks cannot probe the socket and raise
        /// SocketClosed together.
        /// </summary>
        private readonly TimedLock _checkLock = new TimedLock("SocketStatusPoller");
        /// <summary>
        /// Measures idle time since the last Reset.
        /// </summary>
        private readonly ElapsedTimer _timeSinceLastReset = ElapsedTimer.Create(true);

        public SocketStatusPoller(ISocketInfo socketInfo)
        {
            socketInfo.ThrowIfNull("socketInfo");
            _socketInfo = socketInfo;
            _timer = new Timer("SocketStatusPoller", TimeSpan.FromSeconds(30), ConcurrencyMode.SingleThreaded);
            AttachHandlers();
        }

        public void Start()
        {
            _timer.Start();
        }

        private void AttachHandlers()
        {
            _timer.Disposed += _timer_Disposed;
            _timer.Elapsed += _timer_Elapsed;
        }

        private void _timer_Disposed(object sender, EventArgs e)
        {
            _disposed = true;
        }

        /// <summary>
        /// The flags and the idle time are tested both before and after taking the lock, so a tick
        /// that waited on the lock still sees a Dispose or Reset that happened meanwhile. Example:
        /// traffic at 20 s, so the tick at 30 s sees 10 s idle and returns; with no more traffic,
        /// the tick at 60 s sees 40 s and runs the check.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_disposed || _disposing)
                return;

            if (_timeSinceLastReset.SecondsElapsed64 < 15)
                return;

            using (_checkLock.Acquire())
            {
                if (_disposed || _disposing)
                    return;

                if (_timeSinceLastReset.SecondsElapsed64 < 15)
                    return;

                _timer.Stop();
                CheckPortStatus();

                // CheckPortStatus disposes the poller when the socket is dead, so after
                // SocketClosed has been raised the timer is not restarted.
                if (!_disposed)
                    _timer.Start();
            }
        }

        private void CheckPortStatus()
        {
            if (_timeSinceLastReset.SecondsElapsed64 < 15)
                return;

            Log.Debug("Checking port status...");

            bool isAlive = false;
            // An exception while reading Connected counts as a dead socket.
            try
            {
                if (_socketInfo.Connected)
                    isAlive = true;
            }
            catch
            {
                isAlive = false;
            }

            if (!isAlive)
            {
                Log.Info("Port is closed");
                try
                {
                    // A listener exception is logged, and the poller still disposes itself
                    // afterwards.
                    OnSocketClosed(new EventArgs<ISocketInfo>(_socketInfo));
                }
                catch (Exception err)
                {
                    Log.Warn(err);
                }

                Dispose();
            }
            else
            {
                Log.Debug("Port is connected");
            }
        }

        /// <summary>
        /// Called by the port on every send and receive, which pushes the next real check back
        /// until 15 seconds pass with no traffic.
        /// </summary>
        public void Reset()
        {
            _timeSinceLastReset.Reset();
        }

        private void DetachHandlers()
        {
            _timer.Disposed -= _timer_Disposed;
            _timer.Elapsed -= _timer_Elapsed;
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~SocketStatusPoller()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // Repeated calls return here, including the second call when a SocketClosed listener
            // has already disposed the poller before CheckPortStatus does.
            if (_disposed)
                return;

            try
            {
                // Set first so that a tick arriving during teardown returns early.
                _disposing = true;
                DetachHandlers();

                // On the finalizer path only the handlers are detached; the timer is disposed only
                // by an explicit Dispose.
                if (disposing)
                {
                    _timer.Dispose();
                }

                _disposed = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises the SocketClosed event. 
        /// </summary>
        /// <param name="e">An EventArgs&lt;ISocketInfo&gt; that contains the event data.</param>
        [System.Diagnostics.DebuggerStepThrough]
        protected virtual void OnSocketClosed(EventArgs<ISocketInfo> e)
        {
            SocketClosed?.Invoke(this, e);
        }

        /// <summary>Raised when SocketClosed.</summary>
        [Description("Raised when SocketClosed.")]
        public event EventHandler<EventArgs<ISocketInfo>> SocketClosed = delegate { };
    }
}
