/*
 * Converts Ethernet settings (message code 8) between DeviceConfig.Ethernet and six tokens. DHCP
 * type and medium are decimal 0 or 1; IP, subnet and gateway are big-endian hex numbers; the MAC
 * is hex bytes. ParseTokens builds a new EthernetConfig and assigns it only when all six tokens
 * are accepted. The static GetIpOrNull helper is also used by the C37.118 tokenizer for its
 * destination IPs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigEthernetV2Tokenizer : IConfigTokenizer
    {


        // IConfigTokenizer stuff ------------------------
        public int Code { get { return 8; } }
        public Type ResultType
        {
            get { return typeof(EthernetConfig); }
        }

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            var item = cfg.Ethernet; // Reference to the configuration item we will operate on.
            yield return ((int)item.Type).ToString();
            yield return ((int)item.Medium).ToString();
            yield return BigEndian.ToUInt32(item.Ip.GetAddressBytes(), 0).ToString("X4");
            yield return BigEndian.ToUInt32(item.Subnet.GetAddressBytes(), 0).ToString("X4");
            yield return BigEndian.ToUInt32(item.Gateway.GetAddressBytes(), 0).ToString("X4");
            yield return item.Mac.GetAddressBytes().ToHexString();
        }

        /// <summary>
        /// Replaces/creates and returns the <see cref="EthernetConfig"/>, based on the <paramref name="tokens"/> provided.
        /// </summary>
        /// <param name="cfg">The config to be tokenized.</param>
        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            try
            {
                #region validation

                byte dhcpTypeValue = 0;
                // Only 0 and 1 are accepted for both enum tokens; values above 255 already fail
                // TryParse.
                if (!Byte.TryParse(tokens[0], out dhcpTypeValue) || dhcpTypeValue < 0 || dhcpTypeValue > 1)
                    return new ParserResult<EthernetConfig>(ParserResultType.FormattingError, "invalid DHCP type");

                byte mediumTypeValue = 0;
                if (!Byte.TryParse(tokens[1], out mediumTypeValue) || mediumTypeValue < 0 || mediumTypeValue > 1)
                    return new ParserResult<EthernetConfig>(ParserResultType.FormattingError, "invalid MEDIUM type");

                #endregion

                var dhcpType = (DhcpType)dhcpTypeValue;
                var mediumType = (MediumType)mediumTypeValue;
                // Unparsable address tokens fall back to IPAddress.None rather than failing the
                // message.
                var ip = (GetIpOrNull(tokens[2]) ?? IPAddress.None);
                var subnet = (GetIpOrNull(tokens[3]) ?? IPAddress.None);
                var gateway = (GetIpOrNull(tokens[4]) ?? IPAddress.None);

                var macBytes = FastHexParser.ParseHexToByteArray(tokens[5]);
                // The MAC must decode to exactly six bytes.
                if (macBytes.Length != 6)
                    return new ParserResult<EthernetConfig>(ParserResultType.FormattingError, string.Format("invalid mac address length ({0})", macBytes.Length));

                var macAddress = new PhysicalAddress(macBytes);

                var newEthernetConfig = new EthernetConfig
                {
                    Type = dhcpType,
                    Medium = mediumType,
                    Ip = ip,
                    Subnet = subnet,
                    Gateway = gateway,
                    Mac = macAddress
                };

                cfg.Ethernet = newEthernetConfig;
                return ParserResult.Success(newEthernetConfig, 6);
            }
            catch(Exception ex)
            {
                // Exceptions, such as those from the hex parser, come back as a failed result
                // instead of propagating.
                return new ParserResult<EthernetConfig>(ex);
            }
        }

        public static IPAddress GetIpOrNull(string asciiHexNumber)
        {
            try
            {
                // Reads the hex text as a uint, then writes it most significant byte first, so
                // "C0A8010A" gives 192.168.1.10.
                var ipValue = Convert.ToUInt32(asciiHexNumber, 16);
                var bytes = new byte[4];
                BigEndian.CopyBytes(ipValue, bytes, 0);
                return new IPAddress(bytes);
            }
            catch
            {
                // Any conversion error yields null, leaving each caller to choose its own
                // fallback.
                return null;
            }
        }

    }
}
