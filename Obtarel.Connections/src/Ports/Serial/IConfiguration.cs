namespace Obtarel.Connections.Ports.Serial
{
    using System.IO.Ports;

    /// <summary>
    /// Serial port configuration.
    /// </summary>
    /// <threadsafety instance="true" static="static"/>
    public interface IConfiguration : IPortConfiguration
    {
        /// <summary>
        /// Gets the parity.
        /// </summary>
        Parity Parity { get; }

        /// <summary>
        /// Gets the stop bits.
        /// </summary>
        StopBits StopBits { get; }
    }
}
