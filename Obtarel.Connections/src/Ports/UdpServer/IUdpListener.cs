using System;
using System.Net;
using Obtarel.Connections.Ports.UdpBroadcast;

namespace Obtarel.Connections.Ports.UdpServer
{
    /// <summary>
    /// Contract defining read and write operation that is allowed on udp listener
    /// </summary>
    public interface IUdpListener : IDisposable
    {
        /// <summary>
        /// Open Port
        /// </summary>
        void Open();

        /// <summary>
        /// Closes port
        /// </summary>
        void Close();

        /// <summary>
        /// Gets whether port is open
        /// </summary>
        bool Connected { get;}

        /// <summary>
        /// Port Number value in use
        /// </summary>
        int PortNumber { get; }

        /// <summary>
        /// A new UDP packet has been received by the listener.
        /// </summary>
        event Action<IUdpListener, UdpPacket> NewUdpPacketReceived;

        /// <summary>
        /// Send data to specific destination
        /// </summary>
        /// <param name="ip">ip of the destination system</param>
        /// <param name="port">port to be connected with destination system</param>
        /// <param name="data">to be sended</param>
        void Send(IPAddress ip, int port, byte[] data);
    } 
}
