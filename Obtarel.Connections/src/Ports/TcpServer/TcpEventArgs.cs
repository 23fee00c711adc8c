using System;

namespace Obtarel.Connections.Ports.TcpServer
{
    /// <summary>
    /// Event arguments carrying binary data
    /// </summary>
    public class TcpDataEventArgs : EventArgs
    {
        private readonly byte[] _data;

        /// <summary>
        /// Data received or sent
        /// </summary>
        public byte[] Data { get { return _data; } }

        /// <summary> Create event carrying binary data </summary>
        public TcpDataEventArgs(byte[] data) 
        {
            // The array is stored as given, not copied; later changes by the caller show through
            // Data.
            _data = data;
        }
    }

    /// <summary>
    /// Event arguments for when a socket connects or disconnects
    /// </summary>
    public class TcpSocketEventArgs : EventArgs
    {
        private readonly ISocketInfo _socket;

        /// <summary>
        /// Connected socket details
        /// </summary>
        public ISocketInfo Socket { get { return _socket; } }

        /// <summary> Create a socket event </summary>
        public TcpSocketEventArgs(ISocketInfo workerSocket) {
            _socket = workerSocket;
        }
    }
}
