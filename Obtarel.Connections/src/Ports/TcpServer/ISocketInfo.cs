using System;
using System.Net.Sockets;

using Obtarel.Threading;

namespace Obtarel.Connections.Ports.TcpServer
{
    /// <summary>
    /// Represents the data for a connected socket.
    /// </summary>
    public interface ISocketInfo
    {
        /// <summary>
        /// Gets the synchronization object which protects socket manipulation.
        /// </summary>
        TimedLock SyncLock { get; }

        /// <summary>
        /// Gets an ID which represents the socket (not necessarily guaranteed to be unique).
        /// </summary>
        string ID { get; }

        /// <summary>
        /// Gets the port to which the socket was established (on the local machine).
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Gets the socket.
        /// </summary>
        Socket Socket { get; }

        /// <summary>
        /// Gets the buffer for the socket.
        /// </summary>
        byte[] Buffer { get; }

        /// <summary>
        /// Gets a value indicating whether the socket is connected.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Gets a value indicating whether the socket can read.
        /// </summary>
        bool CanRead { get; }

        /// <summary>
        /// Gets a value indicating whether the socket can write.
        /// </summary>
        bool CanWrite { get; }

        /// <summary>
        /// Closes the socket.
        /// </summary>
        void Close();
        /// <summary>
        /// Gets when the socket was connected.
        /// </summary>
        DateTime TimeConnected { get; }
    }
}
