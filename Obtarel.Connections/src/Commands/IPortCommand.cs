using System.Collections.Generic;
using Obtarel.Connections.Ports;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Represents a command sent through a port.
    /// </summary>
    /// <threadsafety instance="false" static="false"/>
    public interface IPortCommand
    {
        /// <summary>
        /// Gets the options for the command.
        /// </summary>
        IEnumerable<IPortCommandOption> Options { get; }

        /// <summary>
        /// Gets a serialized version of this object based on the port.
        /// </summary>
        /// <returns>A serialization of the command.</returns>
        byte[] GetBytes(IPort port);
    }

    /// <summary>
    /// An option for a command.
    /// </summary>
    /// <remarks>Should be immutable.</remarks>
    public interface IPortCommandOption
    {
        //Just a mixin
    }
}
