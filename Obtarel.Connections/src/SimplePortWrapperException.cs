using System;

namespace Obtarel.Connections
{
    /// <summary>
    /// Thrown by <see cref="SimplePortWrapper"/> when a wait times out or the data differs from what
    /// was expected.
    /// </summary>
    public class SimplePortWrapperException : Exception
    {
        public SimplePortWrapper.Result Result { get; }

        public SimplePortWrapperException(SimplePortWrapper.Result result, string message)
            : base(message)
        {
            Result = result;
        }
    }
}
