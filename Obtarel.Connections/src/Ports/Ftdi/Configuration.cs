/*
 * Holds the settings Ftdi.Port applies when it opens a device: port name, baud rate, latency, USB
 * transfer size and read and write timeouts. The constructor fills in every default, so callers
 * such as the port providers set only PortName and BaudRate.
 */
using System;

namespace Obtarel.Connections.Ports.Ftdi
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // Deserialized by framework
    [Serializable]
    public class Configuration : IConfiguration, IPortConfiguration
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public byte Latency { get; set; }
        public uint BufferSize { get; set; }
        public uint ReadTimeout { get; set; }
        public uint WriteTimeout { get; set; }
        public Configuration()
        {
            PortName = "";
            Latency = 1;
            BaudRate = 921600;
            BufferSize = 32768;
            ReadTimeout = 1;
            WriteTimeout = 10000;
        }
    }
}
