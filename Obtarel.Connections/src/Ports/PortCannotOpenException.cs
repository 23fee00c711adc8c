using System;

namespace Obtarel.Connections.Ports
{
    /// <summary>
    /// The driver could not open or configure the port.
    /// </summary>
    public class PortCannotOpenException : Exception
    {
        public PortCannotOpenException(string message) : base(message)
        {
        }
    }
}
