using System;

namespace Obtarel.Connections.Ports
{
    /// <summary>
    /// The configured port name is not among the attached devices.
    /// </summary>
    public class PortNotFoundException : Exception
    {
        public PortNotFoundException(string message) : base(message)
        {
        }
    }
}
