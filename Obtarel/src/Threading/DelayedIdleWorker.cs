/*
 * A background thread at below-normal priority loops over three steps. It blocks in
 * WaitIdleAfterTriggerEvent until Notify has been called and msToWait ms of quiet have passed,
 * then runs the method once. As a result, a burst of notifications leads to a single call. Dispose
 * sets the flag that ends the loop and closes the event.
 */
using System;
using System.Threading;
using log4net;

namespace Obtarel.Threading
{
    /// <summary>
    /// Invokes a method on a background thread once notifications have stopped for the given idle time.
    /// </summary>
    public class DelayedIdleWorker : IDisposable
    {
        private readonly ThreadStart _method;

        /// <summary>
        /// Idle time in milliseconds passed to every wait.
        /// </summary>
        private readonly int _msToWait;

        private readonly WaitIdleAfterTriggerEvent _dataUpdateEvent;

        /// <summary>
        /// Volatile because Dispose or the finalizer sets it while the loop thread reads it.
        /// </summary>
        private volatile bool _disposed;


        //Constructor
        public DelayedIdleWorker(ThreadStart method, int msToWait)
        {
            _msToWait = msToWait;
            _method = method;

            _dataUpdateEvent = new WaitIdleAfterTriggerEvent();

            var thread = ThreadManager.CreateNew(UpdateLoop, "DelayedIdleWorker");
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }

        private void UpdateLoop()
        {
            while (!_disposed)
            {
                _dataUpdateEvent.WaitNotifyAndWaitUntilIdle(_msToWait);
                // Rechecked after the wait, so a disposal during the wait does not trigger one
                // last call.
                if (_disposed)
                    break;

                _method.Invoke();
            }

            // The loop also closes the event on its way out.
            _dataUpdateEvent.Close();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~DelayedIdleWorker()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path only sets the flag; the event is closed only when disposing is
            // true.
            _disposed = true;

            if (disposing)
            {
                _dataUpdateEvent.Close();
            }
        }

        /// <summary>
        /// Notify the thread we're updated
        /// </summary>
        public void Notify()
        {
            // Notifications after disposal are ignored.
            if (_disposed)
                return;

            _dataUpdateEvent.Notify();
        }
    }
}
