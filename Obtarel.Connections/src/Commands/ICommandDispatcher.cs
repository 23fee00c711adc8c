using System;
using Obtarel.Threading;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// A <see cref="ISimpleCommandDispatcher" /> capable of sending commands and can raise events when commands are sent.
    /// </summary>
    /// <threadsafety instance="false" static="false"/>
    public interface ICommandDispatcher : ISimpleCommandDispatcher, ICommandSentNotifier, IStoppable
    {
        /// <summary>
        /// Gets or sets the the wrapper to apply to any command sent.
        /// </summary>
        /// <remarks>Should be null if unsetting the wrapper is desired.</remarks>
        Func<IPortCommand, IPortCommand> Wrapper { get; set; }
    }
}
