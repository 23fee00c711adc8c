/*
 * Wraps an optional callback as an IDisposable, running it whenever Dispose is called.
 */
using System;

namespace Obtarel.Extensions
{
    public class DisposableWrapper : IDisposable
    {
        private readonly Action _runWhenDisposed;

        public DisposableWrapper(Action runWhenDisposed = null)
        {
            _runWhenDisposed = runWhenDisposed;
        }

        /// <summary>
        /// A null callback makes disposal do nothing; calling Dispose again runs the callback
        /// again.
        /// </summary>
        public void Dispose() => _runWhenDisposed?.Invoke();
    }
}
