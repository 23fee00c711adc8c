/*
 * An exception type with internal constructors only, one of which builds its message from a format
 * string and arguments through string.Format.
 */
using System;

namespace Obtarel.Threading
{
    public class LockOrderException : Exception
    {
        internal LockOrderException(string message)
            : base(message)
        {
        }

        internal LockOrderException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }
    }
}
