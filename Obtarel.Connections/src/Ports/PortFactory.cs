/*
 * Builds a concrete port for a PortType from name and baud-rate strings, and can wrap it in a
 * PortNotifier that turns the polled port into one raising events. Types that must come from a
 * port provider are rejected with InvalidOperationException.
 */
using System;
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Connections.Ports.Mock;
using Obtarel.Connections.Ports.Remoting;
using Obtarel.Connections.Ports.TcpClient;
using Obtarel.Connections.Ports.Serial;

namespace Obtarel.Connections.Ports
{
    public static class PortFactory
    {
        /// <summary>
        /// pollLatency is passed unchanged to the notifier.
        /// </summary>
        public static INotifyPort CreateNotifyPort(PortType portType, string portName, string baudRate, int pollLatency = 30)
        {
            IPort port = CreatePort(portType, portName, baudRate);
            return PortNotifier.CreateNotifierFor(port, pollLatency);
        }

        public static IPort CreatePort(PortType portType, string portName, string baudRate)
        {
            switch (portType)
            {
                case PortType.Serial:
                    // baudRate must be a decimal integer string; Convert.ToInt32 throws
                    // FormatException otherwise and yields 0 for null.
                    return new Ports.Serial.Port(new Ports.Serial.Configuration
                    {
                        PortName = portName,
                        BaudRate = Convert.ToInt32(baudRate)
                    });
                case PortType.Ftdi:
                    return new Ports.Ftdi.Port(new Ports.Ftdi.Configuration
                    {
                        PortName = portName,
                        BaudRate = Convert.ToInt32(baudRate)
                    });
                case PortType.Mock:
                    // Every mock request returns the same shared instance, not a new port.
                    return Ports.Mock.Port.Instance;
                case PortType.Remoting:
                    return new Ports.Remoting.Port(new Ports.Remoting.Configuration());
                case PortType.TcpClient:
                    // The address and port are parsed from portName; baudRate is ignored for this
                    // type.
                    return new Ports.TcpClient.Port(Ports.TcpClient.Configuration.ParseIpAndPort(portName));
                case PortType.TcpServer:
                case PortType.UdpBroadcast:
                    throw new InvalidOperationException("TCP Server must be created through a PortProviderFactory");
                default:
                    throw new InvalidOperationException("Port {0} not yet implemented (or must be initialized thorough PortProviderFactory)".FormatWith(portType));
            }
        }
    }
}
