/*
 * A reusable one-shot result slot. SetValue stores a value and sets a ManualResetEventSlim, and
 * WaitValue blocks on that event, with an optional timeout. Each wait returns the value wrapped
 * with Success, Canceled, Timeout or Disposed. CancelWait releases waiters with Canceled,
 * ResetValue rearms the slot for another round, and GetValueAsync runs the wait on a task. Dispose
 * disposes the event under _disposeLock, which SetValue also takes.
 */
using System;
using log4net;
using System.Threading;
using System.Threading.Tasks;

namespace Obtarel.Threading
{
    public class FutureValue<T>: IDisposable
    {
        private readonly ManualResetEventSlim _finished = new ManualResetEventSlim(false);
        private volatile bool _canceled;
        private T _value;
        private readonly object _disposeLock = new object();
        private bool _disposed;

        /// <summary>
        /// Calling this while a waiter is blocked keeps that waiter blocked until the next SetValue
        /// or CancelWait.
        /// </summary>
        public void ResetValue()
        {
            _value = default(T);
            _finished.Reset();
            _canceled = false;
        }

        public void SetValue(T value)
        {
            // Written before the signal so a woken waiter reads it; the value is stored even after
            // disposal.
            _value = value;
            lock (_disposeLock)
            {
                // After disposal the event is gone, so Set is skipped.
                if (_disposed)
                    return;

                try
                {
                    // Exceptions from Set are swallowed.
                    _finished.Set();
                }
                catch
                {
                }
            }
        }

        public ResultWrapper<T> WaitValue()
        {
            // A disposed slot returns at once with whatever value is stored.
            if (_disposed)
            {
                return new ResultWrapper<T>(ResultWrapperType.Disposed, _value);
            }

            _finished.Wait();

            // Cancel takes precedence: if both SetValue and CancelWait ran, the result is
            // Canceled, still carrying the stored value.
            if (_canceled)
                return new ResultWrapper<T>(ResultWrapperType.Canceled, _value);

            return new ResultWrapper<T>(ResultWrapperType.Success, _value);
        }

        public void CancelWait()
        {
            _canceled = true;
            // Sets the same event as SetValue, so waiters wake and report Canceled.
            _finished.Set();
        }

        public ResultWrapper<T> WaitValue(int timeoutMs)
        {
            if (_disposed)
            {
                return new ResultWrapper<T>(ResultWrapperType.Disposed, _value);
            }

            // On timeout the wrapper carries the current value, which is default(T) if none was
            // set.
            if (!_finished.Wait(timeoutMs))
                return new ResultWrapper<T>(ResultWrapperType.Timeout, _value);

            if (_canceled)
                return new ResultWrapper<T>(ResultWrapperType.Canceled, _value);

            return new ResultWrapper<T>(ResultWrapperType.Success, _value);
        }

        public Task<ResultWrapper<T>> GetValueAsync()
        {
            // The task blocks a thread until the value arrives or the wait is canceled.
            return new TaskFactory().StartNew(() =>
            {
                return WaitValue();
            });
        }

        public Task<ResultWrapper<T>> GetValueAsync(int timeoutMs)
        {
            return new TaskFactory().StartNew<ResultWrapper<T>>(() =>
            {
                return WaitValue(timeoutMs);
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;

            lock (_disposeLock)
            {
                if (_disposed)
                    return;

                // Guarded by the flag and lock so the event is disposed only once.
                _finished.Dispose();

                _disposed = true;
            }
        }
    }
}
