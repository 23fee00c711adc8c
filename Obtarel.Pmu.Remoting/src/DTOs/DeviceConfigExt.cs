/*
 * Converts the remoting DTO enums to and from entity-side types, and converts address objects to
 * and from their raw byte form. The byte helpers back the protected serialization properties of
 * the config DTOs. On null or wrong-length input they fall back to a caller-supplied default, or
 * else to broadcast or PhysicalAddress.None, instead of throwing. For an unknown value, each enum
 * mapping either throws NotSupportedException or falls into a catch-all branch, as noted on each
 * method.
 */
using System;
using Obtarel.Pmu.Entities;
using System.Net;
using System.Net.NetworkInformation;

namespace Obtarel.Pmu.Remoting.DTOs
{
    /// <summary>
    /// Extensions for user control
    /// </summary>
    public static class C37118ConnTypeExt
    {
        public static bool IsDataUdp(this C37118ConnType type)
        {
            // True only for the two modes that carry data over UDP; every other connection type
            // gives false.
            return type == C37118ConnType.TcpCfgUdpData || type == C37118ConnType.UdpCfgUdpData;
        }
    }

    /// <summary>
    /// Extensions for user control
    /// </summary>
    public static class DeviceConfigExt
    {
        /// <summary>
        /// Gets multiplier factor of UnitsConfig
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public static double GetFactor(this UnitsConfig cfg)
        {
            // Goes through ToUnixPrefixInfo, so an unmapped UnitsConfig throws here too. For
            // example, Kilo returns the kilo prefix's factor.
            return cfg.ToUnixPrefixInfo().Factor;
        }

        /// <summary>
        /// Converts UnitsConfig to Common UnitPrefixInfo
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public static UnitPrefixInfo ToUnixPrefixInfo(this UnitsConfig cfg)
        {
            // Maps the four known prefixes explicitly. Any other value, including an undefined
            // integer cast to UnitsConfig, throws NotSupportedException.
            switch (cfg)
            {
                case UnitsConfig.Kilo: return Units.Kilo;
                case UnitsConfig.Mega: return Units.Mega;
                case UnitsConfig.Mili: return Units.Milli;
                case UnitsConfig.None: return Units.None;
                default: throw new NotSupportedException($"Cannot convert UnitsConfig.{cfg} to UnitPrefixInfo");
            }
        }

        /// <summary>
        /// Converts UnitsConfig to Common UnitPrefixInfo
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public static UnitsConfig ToUnitsConfig(this UnitPrefixInfo cfg)
        {
            // Compares the prefix factor as an exact decimal: 1000 gives Kilo and 0.001 gives
            // Mili, while 0.01 or 1000000000, for example, throws.
            decimal factor = cfg.FactorDecimal;

            if (factor == 1) return UnitsConfig.None;
            else if (factor == 1000) return UnitsConfig.Kilo;
            else if (factor == 1000000) return UnitsConfig.Mega;
            else if (factor == 0.001m) return UnitsConfig.Mili;
            else throw new NotSupportedException($"Cannot convert factor {factor} to UnitsConfig");
        }

        /// <summary>
        /// Converts IRange to Common enum CurrentRange
        /// </summary>
        /// <returns></returns>
        public static Obtarel.Pmu.Entities.CurrentRange ToCurrentRange(this IRange r)
        {
            // Only Range100Perc maps to Range1; every other value, including Range10Perc, maps to
            // Range0.
            return r == IRange.Range100Perc ? CurrentRange.Range1 : CurrentRange.Range0;
        }

        /// <summary>
        /// Converts CTSec to signed int of amps
        /// </summary>
        /// <returns></returns>
        public static int ToAmps(this CTSecondaryMode ctsec)
        {
            // Secondary1A gives 1; any other mode gives 5.
            return ctsec == CTSecondaryMode.Secondary1A ? 1 : 5;
        }

        /// <summary>
        /// Converts WiringConfig to connection type
        /// </summary>
        /// <returns></returns>
        public static Obtarel.Pmu.Entities.ConnectionType ToConnectionType(this WiringConfig w)
        {
            // FourWire becomes Wye, and any other value becomes LineToLineYConnection.
            return w == WiringConfig.FourWire ? ConnectionType.Wye : ConnectionType.LineToLineYConnection;
        }

        /// <summary>
        /// Converts ConnectionType to WiringConfig type
        /// </summary>
        /// <returns></returns>
        public static WiringConfig ToWiringConfig(this Obtarel.Pmu.Entities.ConnectionType w)
        {
            // Only Wye gives FourWire; every other connection type becomes ThreeWire. Converting
            // back with ToConnectionType therefore yields LineToLineYConnection for all of them.
            return w == ConnectionType.Wye ? WiringConfig.FourWire : WiringConfig.ThreeWire;
        }

        /// <summary>
        /// Accepts only 4-byte IPv4 data. Null or any other length returns defaultip, or broadcast
        /// when no default is given.
        /// </summary>
        public static IPAddress GetIPAddressSafe(this byte[] input, IPAddress defaultip = null)
        {
            if (input == null || input.Length != 4)
                return defaultip ?? IPAddress.Broadcast;

            return new IPAddress(input);
        }

        /// <summary>
        /// Accepts only 6-byte input; otherwise returns defaultmac, or PhysicalAddress.None when no
        /// default is given.
        /// </summary>
        public static PhysicalAddress GetMacAddressSafe(this byte[] input
            , PhysicalAddress defaultmac = null)
        {
            if (input == null || input.Length != 6)
                return defaultmac ?? PhysicalAddress.None;

            return new PhysicalAddress(input);
        }

        /// <summary>
        /// A null address falls back to defaultip and then to broadcast, so the result is never
        /// null. An IPv6 address yields 16 bytes, which GetIPAddressSafe turns back into its
        /// fallback.
        /// </summary>
        public static byte[] GetBytesSafe(this IPAddress ip, IPAddress defaultip = null)
        {
            ip = ip ?? defaultip ?? IPAddress.Broadcast;
            return ip.GetAddressBytes();
        }

        /// <summary>
        /// A null MAC falls back to defaultmac and then to PhysicalAddress.None, whose bytes are an
        /// empty array.
        /// </summary>
        public static byte[] GetBytesSafe(this PhysicalAddress mac, PhysicalAddress defaultmac = null)
        {
            mac = mac ?? defaultmac ?? PhysicalAddress.None;
            return mac.GetAddressBytes();
        }
    }
}
