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
        Mock,

        // Aliases where a member above means the same, otherwise types that no provider here serves.
        Autodetect = Unknown,
        FTDI = Ftdi,
        TCP = TcpClient,
        Tcp = TcpClient,
        IPv4TCP = TcpClient,
        IPv4UDP = UdpClient,
        PacketToUdpUnicast = UdpClient,
        PacketToUdpBroadcast = UdpBroadcast,
        IPv4Both = Mock + 1,
        Ethernet,
        COM9,
        COM10,
        ICL_1Ch
    }
}
