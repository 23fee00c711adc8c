namespace Obtarel.Connections.Ports
{
    /// <summary>
    /// Port based communcation mechanism.
    /// </summary>
    public enum PortType
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Serial Port Communications
        /// </summary>
        Serial,
        /// <summary>
        /// Serial USB Port Communication
        /// </summary>
        Ftdi,
        /// <summary>
        /// Communication through remoting
        /// </summary>
        Remoting,
        /// <summary>
        /// TCP port, act as a server
        /// </summary>
        TcpServer, 
        /// <summary>
        /// TCP port, act as a client
        /// </summary>
        TcpClient, 
        /// <summary>
        /// UDP port, act as server
        /// </summary>
        UdpServer,
        /// <summary>
        /// UDP port, act as client
        /// </summary>
        UdpClient,
        /// <summary>
        /// UDP port, act as broadcast
        /// </summary>
        UdpBroadcast,
        /// <summary>
        /// Simple mock data (use for tests only!)
        /// </summary>
        Mock
    }
}
