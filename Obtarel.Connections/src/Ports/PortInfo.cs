/*
 * Lists the port names and baud rates available for a PortType, returning empty arrays for types
 * that have no such lists.
 */
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Connections.Ports.Remoting;
using Obtarel.Connections.Ports.Serial;

namespace Obtarel.Connections.Ports
{
    public class PortInfo
    {
        public static string[] GetPortNames(PortType portType)
        {
            // Any failure while enumerating is swallowed and reported as no ports.
            try
            {
                switch (portType)
                {
                    case PortType.Serial:
                        return Ports.Serial.Port.GetPortNames();
                    case PortType.Ftdi:
                        return Ports.Ftdi.Port.GetDeviceNames();
                    case PortType.Remoting:
                        return Ports.Remoting.Port.GetProcessNames();
                }
                return new string[0];
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Unlike GetPortNames, exceptions thrown by the port classes propagate from here.
        /// </summary>
        public static int[] GetBaudRates(PortType portType)
        {
            switch (portType)
            {
                case PortType.Serial:
                    return Ports.Serial.Port.GetBaudRates();
                case PortType.Ftdi:
                    return Ports.Ftdi.Port.GetBaudRates();
            }
            return new int[0];
        }
    }
}
