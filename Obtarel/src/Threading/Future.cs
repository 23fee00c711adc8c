/*
 * Runs a function asynchronously through the delegate's BeginInvoke and exposes its result. The
 * completion callback stores the return value or the thrown exception and sets a manual-reset
 * event it receives as AsyncState. It then calls the optional user callback, logging anything that
 * callback throws. IsCompleted and Value check both the IAsyncResult and that event, so a reader
 * only sees a result after it has been stored, and Value rethrows a stored exception.
 */
using System;
using System.Threading;
using log4net;

namespace Obtarel.Threading
{
    public static class Future
    {
        public static Future<T> Create<T>(Func<T> @delegate)
        {
            return new Future<T>(@delegate);
        }

        public static Future<T> Create<T>(Func<T> @delegate, Action<Future<T>> callback)
        {
            return new Future<T>(@delegate, callback);
        }
    }

    /// <summary>
    /// Thread-safe hook into asynchronous execution of a method, with an optional callback on completion.
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    public class Future<TResult>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Future<TResult>));

        private TResult _value;
        private Exception _exception;
        private readonly IAsyncResult _asyncResult;
        /// <summary>
        /// Not a lock but a completion signal: it is passed to BeginInvoke as AsyncState and set
        /// after _value or _exception is written.
        /// </summary>
        private readonly ManualResetEvent _lock;
        private readonly Action<Future<TResult>> _callback;

        public Future(Func<TResult> action) : this(action, (a) => { })
        {
        }

        public Future(Func<TResult> action, Action<Future<TResult>> callback)
        {
            // Both are required; the one-argument constructor supplies an empty callback.
            if (action == null || callback == null)
                throw new ArgumentNullException();

            _lock = new ManualResetEvent(false);
            _callback = callback;

            _asyncResult = action.BeginInvoke(asyncResult =>
            {
                try
                {
                    // EndInvoke returns the function's result or rethrows what the function threw.
                    _value = action.EndInvoke(asyncResult);
                }
                catch (Exception e)
                {
                    _exception = e;
                }
                finally
                {
                    ((ManualResetEvent)asyncResult.AsyncState).Set();
                    // The event is set before the callback runs, so the callback can read Value
                    // without blocking.
                    try
                    {
                        _callback.Invoke(this);
                    }
                    catch (Exception ex)
                    {
                        // Callback errors are logged and do not change the stored result.
                        Log.Error(ex);
                    }
                }
            }, _lock);
        }

        /// <summary>
        /// Check if the future is complete.
        /// </summary>
        public bool IsCompleted
        {
            // The IAsyncResult alone does not show that the completion callback has stored the
            // value, so the event is checked as well.
            get { return _asyncResult.IsCompleted && _lock.WaitOne(0, false); }
        }

        /// <summary>
        /// Get the value returned from the future computation.
        /// Blocks of the computation is not already complete.
        /// </summary>
        public TResult Value
        {
            get
            {
                if (!IsCompleted)
                {
                    // Waits for the call to end, then for the stored result.
                    _asyncResult.AsyncWaitHandle.WaitOne();
                    _lock.WaitOne();
                }

                // The stored exception object itself is thrown again.
                if (HasThrownException)
                    throw Exception;

                return _value;
            }
        }

        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }

        public bool HasThrownException
        {
            get
            {
                return Exception != null;
            }
        }
    }
}
