using Obtarel.Threading;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// A simple command dispatcher.  Able to dispatch commands.
    /// </summary>
    public interface ISimpleCommandDispatcher
    {
        /// <summary>
        /// Sends a command.
        /// </summary>
        /// <param name="command">Command to send.</param>
        void SendRequest(IPortCommand command);
	}
}
