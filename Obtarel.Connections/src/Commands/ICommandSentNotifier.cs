namespace Obtarel.Connections.Commands
{
    using System;

    /// <summary>
    /// Provides events for when a command has been sent.
    /// </summary>
    public interface ICommandSentNotifier
    {
        /// <summary>
        /// This is raised after a command has been written to the port.
        /// </summary>
        event Action<ICommandSentNotifier, SentCommandInfo> CommandSent;
    }
}
