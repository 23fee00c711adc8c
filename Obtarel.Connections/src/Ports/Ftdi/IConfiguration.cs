namespace Obtarel.Connections.Ports.Ftdi
{
    /// <summary>
    /// Configruation settings for an ftdi port.
    /// </summary>
    public interface IConfiguration : IPortConfiguration
    {
        /// <summary>
        /// Gets the number of bytes the driver will read (and convert to msgs) before giving up. 
        /// </summary>
        uint BufferSize { get; }

        /// <summary>
        /// Gets the amount of milliseconds before low level driver will buffer data.
        /// </summary>
        byte Latency { get; }

        /// <summary>
        /// Gets the time after which read calls return regardless of whether data is available.
        /// </summary>
        uint ReadTimeout { get; }

        /// <summary>
        /// Gets the time after which write calls return regardless of whether data was written.
        /// </summary>
        uint WriteTimeout { get; }
    }
}
