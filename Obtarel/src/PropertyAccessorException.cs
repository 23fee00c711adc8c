/*
 * Exception that carries only a message, passed to the base constructor.
 */
using System;

namespace Obtarel
{
    public class PropertyAccessorException : Exception
    {
        public PropertyAccessorException(string message) : base(message)
        {
        }
    }
}
