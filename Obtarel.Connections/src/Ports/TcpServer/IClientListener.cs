using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Obtarel.Connections.Ports.TcpServer
{
    /// <summary>
    /// Item that can wait for new connections.
    /// </summary>
    public interface IClientListener : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts listening for client connections and raises event for new connection.
        /// </summary>
        void Open();

        /// <summary>
        /// Stops listening for client connections.
        /// </summary>
        void Close();

        /// <summary>
        /// The port number whose client's we should listen to
        /// </summary>
        int PortNumber { get; set; }

        /// <summary>
        /// Gives whether listening thread is alive.
        /// </summary>
        bool LinkActive { get; }

        /// <summary>
        /// The current <see cref="ListenerState"/>  
        /// </summary>
        ListenerState State { get; }

        /// <summary>
        /// Event handler for a client connecting to the client listener. 
        /// </summary>
        event EventHandler<TcpSocketEventArgs> NewClientConnected;
    }

    /// <summary>
    /// States <see cref="IClientListener"/> can be in
    /// </summary>
    public enum ListenerState
    {
        /// <summary>
        /// Not listening 
        /// </summary>
        Idle,
        /// <summary>
        /// Listening (waiting for a connection)
        /// </summary>
        Listening,
        /// <summary>
        /// An error occured while receiving a connection
        /// </summary>
        ReceiveError
    }
}
