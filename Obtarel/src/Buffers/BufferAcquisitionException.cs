/*
 * Defines an exception type that carries only a message to the base Exception.
 */
using System;

namespace Obtarel.Buffers
{
public class BufferAcquisitionException : Exception
{
    public BufferAcquisitionException(string message) : base(message)
    {
    }
}
}
