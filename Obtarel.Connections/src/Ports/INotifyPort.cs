namespace Obtarel.Connections.Ports
{
    using System;

    using Obtarel;

    /// <summary>
    /// An <see cref="IPort"/> that provides notifications for when packets arrive.
    /// </summary>
    public interface INotifyPort : IPort, IDisposable
    {
        /// <summary>
        /// Handle event <see cref="NewDataReceived"/>.
        /// </summary>
        event EventHandler<DataEventArgs> NewDataReceived;

        event PortClosedEventHandler PortClosed;
    };
}
