/*
 * Blocks one thread until another calls Notify, then keeps blocking until a whole quiet period
 * passes with no further Notify, so a burst is handled once. One manual-reset event carries the
 * signal, and the waiter resets it after every wake. Closing sets the ending flag and the event to
 * release the waiter, then closes the event under the waiter's lock.
 */
using System;
using System.Threading;

namespace Obtarel.Threading
{
    public class WaitIdleAfterTriggerEvent : IDisposable
    {
        private object _endingLock = new object();
        private object _notifyLock = new object();
        private ManualResetEvent _notifyEvent = new ManualResetEvent(false);
        private volatile bool _ending;
        private volatile bool _disposed;

        public void Notify()
        {
            // Checking _ending under the lock Dispose uses keeps Notify from setting an event that
            // is being closed.
            lock (_notifyLock)
                if (!_ending)
                    _notifyEvent.Set();
        }

        public void WaitNotifyAndWaitUntilIdle(int msToWait)
        {
            lock (_endingLock)
            {
                //If ending exit.
                if (_ending) return;
                //Wait for notification.
                _notifyEvent.WaitOne();
                _notifyEvent.Reset();
            }

            if (!_ending)
                lock (_endingLock)
                {
                    //Wait until there are no events.
                    bool hasTriggeredEvent;
                    // A signal within msToWait restarts the quiet period: with 500 and signals at
                    // 0, 300 and 600 ms, the call returns near 1100 ms.
                    do
                    {
                        //If ending exit.
                        if (_ending) return;

                        //Wait for time.
                        hasTriggeredEvent = _notifyEvent.WaitOne(msToWait, false);
                        _notifyEvent.Reset();
                    } while (hasTriggeredEvent);
                }
        }

        public void Close()
        {
            Dispose(true);
        }

        ~WaitIdleAfterTriggerEvent()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing == false) return;
            if (_disposed) return;

            try
            {
                lock (_notifyLock)
                {
                    if (_ending) return;
                    _ending = true;
                    if (_notifyEvent != null)
                        _notifyEvent.Set();
                }

                // Holding the waiter's lock means the event is closed only after any wait has
                // returned.
                lock (_endingLock)
                {
                    if (_notifyEvent != null)
                    {
                        _notifyEvent.Close();
                        _notifyEvent = null;
                    }
                }
            }
            catch
            { }
            finally
            {
                _disposed = true;
            }
        }
    }
}
