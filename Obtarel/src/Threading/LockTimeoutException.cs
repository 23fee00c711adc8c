/*
 * An exception type with internal constructors only, taking a message and optionally the inner
 * exception that caused it.
 */
using System;

namespace Obtarel.Threading
{
    public class LockTimeoutException : Exception
    {
        internal LockTimeoutException(string message)
            : base(message)
        {
        }

        internal LockTimeoutException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
