/*
 * Calls the derived class's OnTick on a timer from construction until disposal. Exceptions thrown
 * by the handler are logged rather than allowed to escape. Derived classes supply OnTick and can
 * reach the running timer through the Timer property.
 */
using System;
using Obtarel.Timers;
using log4net;

namespace Obtarel.Core
{
    public abstract class CyclicUpdater : IDisposable
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(CyclicUpdater));

        private Timer _timer;

        protected abstract void OnTick(object sender, ElapsedEventArgs e);

        protected ITimer Timer
        {
            get { return _timer; }
        }

        private bool _disposed;
        private readonly object _disposeLock = new object();

        public CyclicUpdater(int intervalMs, ConcurrencyMode concurrencyMode)
        {
            // NoWarningForSkippedEvents is always added to the caller's mode. The timer starts
            // inside this base constructor, so ticks can arrive before a derived constructor body
            // has finished.
            _timer = new Timer("CyclicUpdater", intervalMs, concurrencyMode | ConcurrencyMode.NoWarningForSkippedEvents);
            _timer.Elapsed += OnTick;
            _timer.ExceptionInHandler += OnExceptionInHandler;
            _timer.Start();
        }

        void OnExceptionInHandler(object sender, EventArgs<Exception> e)
        {
            Log.Error(e.Value);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Returns at once when disposing is false. The check outside the lock is a cheap fast
            // path; the check inside the lock makes sure the timer is stopped and disposed only
            // once.
            if (_disposed || !disposing)
            {
                return;
            }

            lock (_disposeLock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                _timer.Stop();
                _timer.Dispose();
            }
        }
    }
}
