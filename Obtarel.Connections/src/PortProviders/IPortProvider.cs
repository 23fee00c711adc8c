using System;
using System.Collections.Generic;
using Obtarel.Connections.Ports;

namespace Obtarel.Connections.PortProviders
{
    /// <summary>
    /// Something which provides ports.
    /// </summary>
    public interface IPortProvider : IDisposable
    {
        /// <summary>
        /// Gets all the available ports.
        /// </summary>
        /// <returns>
        /// Gets all available ports. Should not return null.
        /// </returns>
        /// <remarks>
        /// This is preferable to watching multiple times on the same connection. 
        /// One way to use This would be for  this method return all ports.
        /// </remarks>
        IList<INotifyPort> GetAllAvailablePorts();
        
        /// <summary>
        /// Occurs when [new port is available].
        /// </summary>
        /// <remarks>This should occur at least once for each port.</remarks>
        event Action<IPortProvider, INotifyPort> NewPortAvailable;

        /// <summary>
        /// Occurs on disposal.
        /// </summary>
        event EventHandler Disposed;

        /// <summary>
        /// Called after all event subscribers have been subscribed.
        /// </summary>
        /// <remarks>Responsible for opening port (any ports given to new port handlers should also be opened).</remarks>
        void Start();

        /// <summary>
        /// Notifies the connection provider that consumers are finished.
        /// </summary>
        /// <remarks>Stop should be able to be called multiple times (of course start should be able too)</remarks>
        void Stop();

        /// <summary>
        /// Gets a value indicating whether on started (and not yet stopped).
        /// </summary>
        bool IsActive { get; }
    }
}
