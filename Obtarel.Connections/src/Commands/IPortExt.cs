using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Extensions that pertain to a <see cref="IPort"/>
    /// </summary>
    public static class IPortExt
    {
        /// <summary>
        /// The logger is named "AsciiCommand", so its output is grouped with that name rather than
        /// this type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("AsciiCommand");
        /// <summary>
        /// Sends the message to the port as ASCII.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="command">The command.</param>
        public static void SendAsciiCommand(this IPort port, string command)
        {
            // The text is sanitized for the log only; the raw text is what gets written.
            Log.Debug("Sending ascii command: ",command.ToAsciiSanitizedString());
            port.WriteData(command.ToAsciiArray());
        }
    }
}
