/*
 * Holds one connection's port type, port name and baud rate, compares them by value and renders
 * them as readable text. Equals, GetHashCode and the operators all compare the same three fields,
 * so equal settings hash alike and can be used as dictionary keys.
 */
using System;
using Obtarel.Connections.Ports;
using Obtarel.Core;
using Obtarel.Reflection;

namespace Obtarel.Connections
{
    public class ConnectionSettings : IEquatable<ConnectionSettings>
    {
        public PortType PortType { get; set; }
        public string PortName { get; set; }
        public string BaudRate { get; set; }

        /// <summary>
        /// The defaults are the Ftdi type, an empty name and a baud rate of "921600". The baud rate
        /// is kept as a string.
        /// </summary>
        public ConnectionSettings()
        {
            PortType = PortType.Ftdi;
            PortName = "";
            BaudRate = "921600";
        }

        public ConnectionSettings(PortType type, string name, string baud)
        {
            PortType = type;
            PortName = name;
            BaudRate = baud;
        }

        public override string ToString()
        {
            // The baud rate is shown only for Serial and Ftdi ports. For example, Serial with
            // "COM3" and "115200" gives the localized type name followed by ": COM3 @ 115200".
            var noBaud = PortType != PortType.Serial && PortType != PortType.Ftdi;
            return "{0}: {1}{2}".FormatWith(
                Localization.GetLocalizedName(PortType),
                ObjectExt.Coalesce(PortName, ""),
                noBaud ? "" : " @ " + ObjectExt.Coalesce(BaudRate, "")
            );
        }

        public bool Equals(ConnectionSettings other)
        {
            if (other is null)
            {
                return false;
            }

            // String == is an ordinal, case-sensitive comparison, so "com3" and "COM3" are
            // different settings.
            return other.PortType == PortType && other.PortName == PortName && other.BaudRate == BaudRate;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConnectionSettings);
        }

        public override int GetHashCode()
        {
            // Each field is XORed into the hash and then multiplied by p, except the last one. A
            // null name or baud rate counts as 0, and unchecked lets the products wrap around.
            unchecked
            {
                const uint p = 16777619;
                var hash = (uint)(-2128831035 * p);
                hash = (hash ^ (uint)PortType.GetHashCode()) * p;
                hash = (hash ^ (uint)(PortName?.GetHashCode() ?? 0)) * p;
                hash = hash ^ (uint)(BaudRate?.GetHashCode() ?? 0);
                return (int)hash;
            }
        }

        public static bool operator ==(ConnectionSettings a, ConnectionSettings b)
        {
            // Two null operands are equal. A null on the left only is unequal, because Equals
            // rejects the null.
            if (a is null)
            {
                return b is null;
            }

            return a.Equals(b);
        }

        public static bool operator !=(ConnectionSettings a, ConnectionSettings b)
        {
            return !(a == b);
        }

    }
}
