namespace Obtarel.Connections.Ports.Remoting
{
    /// <summary>
    /// Configuration of the remoting port.
    /// </summary>
    public interface IConfiguration : IPortConfiguration
    {
        /// <summary>
        /// Gets the port number used by the .NET tcp remoting service.
        /// </summary>
        int PortNumber { get; }

        /// <summary>
        /// Gets the remoting url.
        /// </summary>
        string RemotingUrl { get; }
    }
}
