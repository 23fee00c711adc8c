using Obtarel.Connections.Ports;
using Obtarel.Extensions;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Extensions for the <see cref="IPortCommand"/> class.
    /// </summary>
    public static class IPortCommandExt
    {
        /// <summary>
        /// Sends the command to the port.
        /// </summary>
        /// <param name="port">The port on which to send the command.</param>
        public static void SendTo(this IPortCommand cmd, IPort port)
        {
            // Unlike the dispatcher, this does not wrap, log or raise events; the bytes go
            // straight to the port.
            port.WriteData(cmd.GetBytes(port));
        }
    }
}
