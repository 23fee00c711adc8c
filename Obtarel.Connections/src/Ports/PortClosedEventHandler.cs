namespace Obtarel.Connections.Ports
{
    using System;

    /// <summary>
    /// Handles the closing of a port.
    /// </summary>
    /// <param name="sender">The port which was closed.</param>
    /// <param name="args">The event arguments.</param>
    public delegate void PortClosedEventHandler(IPort sender, EventArgs args);
}
