/*
 * Converts the Ethernet section of a device config to and from five tokens: a decimal DHCP type (0
 * or 1), the IP address, subnet mask and gateway each as a 32-bit hex number, and the MAC address
 * as hex bytes. ParseTokens uses GetIpOrNull to turn each hex number back into an IPAddress, and
 * assigns cfg.Ethernet only once the type and a six-byte MAC have passed their checks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;


using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Parsing;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigEthernetTokenizer : IConfigTokenizer, IHasCode
    {
        public int Code => 0x03;
        public Type ResultType => typeof(EthernetConfig);

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            EthernetConfig item = cfg.Ethernet;
            yield return ((int)item.Type).ToString();
            yield return BigEndian.ToUInt32(item.Ip.GetAddressBytes(), 0).ToString("X4");
            yield return BigEndian.ToUInt32(item.Subnet.GetAddressBytes(), 0).ToString("X4");
            yield return BigEndian.ToUInt32(item.Gateway.GetAddressBytes(), 0).ToString("X4");
            yield return item.Mac.GetAddressBytes().ToHexString();
        }

        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            EthernetConfig config = null;

            try
            {
                byte typeByte = 0;

                if (!Byte.TryParse(tokens[0], out typeByte) || (typeByte < 0) || (typeByte > 1))
                {
                    return new ParserResult<EthernetConfig>(ParserResultType.Fatal, "invalid DHCP type");
                }
                
                DhcpType type = (DhcpType)typeByte;
                IPAddress ip = GetIpOrNull(tokens[1]) ?? IPAddress.None;
                IPAddress subnet = GetIpOrNull(tokens[2]) ?? IPAddress.None;
                IPAddress gateway = GetIpOrNull(tokens[3]) ?? IPAddress.None;
                byte[] mac = FastHexParser.ParseHexToByteArray(tokens[4]);

                if (mac.Length != 6)
                {
                    return new ParserResult<EthernetConfig>(ParserResultType.Fatal, $"invalid mac address length ({mac.Length})");    
                }

                PhysicalAddress pa = new PhysicalAddress(mac);

                config = new EthernetConfig()
                {
                    Type = type,
                    Ip = ip,
                    Subnet = subnet,
                    Gateway = gateway,
                    Mac = pa,
                };

                cfg.Ethernet = config;

                return ParserResult.Success(config, 0x04);
            }
            catch (Exception exc)
            {
                return new ParserResult<EthernetConfig>(exc);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the token is not a hex number that fits in 32
        /// bits; a short token such as "A" is zero-extended, giving 0.0.0.10.
        /// </summary>
        public static IPAddress GetIpOrNull(string asciiHexNumber)
        {
            try
            {
                byte[] bytes = new byte[4];
                BigEndian.CopyBytes(Convert.ToUInt32(asciiHexNumber, 16), bytes, 0);
                return new IPAddress(bytes);
            }
            catch
            {
                return null;
            }
        }
    }

    
}
