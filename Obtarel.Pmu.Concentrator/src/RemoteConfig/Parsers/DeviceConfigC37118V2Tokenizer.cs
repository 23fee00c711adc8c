/*
 * Converts the C37.118 link list between a DeviceConfig and message code 7 tokens. GetTokens
 * writes the link count, then six tokens per link: the type in decimal, then PMU id, destination
 * IP, data port, config port and frame rate in hex. ParseTokens reads the same layout back, so a
 * message with n links holds 1 + 6n tokens, for example 13 for two links. The parsed list replaces
 * cfg.C37118 only after every link has been read.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigC37118V2Tokenizer : IConfigTokenizer
    {


        // IConfigTokenizer stuff ------------------------
        public int Code { get { return 7; } }
        public Type ResultType
        {
            get { return typeof(C37118Config); }
        }

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            var item = cfg.C37118; // Reference to the configuration item we will operate on.

            yield return item.Links.Count.ToString();
            foreach (var link in item.Links)
            {
                yield return ((int)link.Type).ToString();
                yield return link.PmuId.ToString("X4");
                yield return BigEndian.ToUInt32(link.UdpDestIp.GetAddressBytes(), 0).ToString("X8");
                yield return link.DataPort.ToString("X4");
                yield return link.CfgPort.ToString("X4");
                yield return link.FrameRate.ToString("X4");
            }

        }

        /// <summary>
        /// Replaces/creates and returns the <see cref="C37118Config"/>, based on the <paramref name="tokens"/> provided.
        /// </summary>
        /// <param name="cfg">The config to be tokenized.</param>
        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            #region validation
            int linkCount = 0;
            // The count is decimal and limited to 0..16; zero yields an empty link list.
            if (!Int32.TryParse(tokens[0], out linkCount) || linkCount < 0 || linkCount > 16)
                return new ParserResult<C37118Config>(ParserResultType.FormattingError, "invalid number of links");
            #endregion

            var tokenIndex = 1;
            var result = new C37118Config();
            try
            {
            for (var i = 0; i < linkCount; i++)
            {
                byte typeValue = 0;
                // The type must be decimal 0..3 before it is cast to C37118ConnType.
                if (!Byte.TryParse(tokens[tokenIndex], out typeValue) || typeValue < 0 || typeValue > 3)
                    return new ParserResult<C37118Config>(ParserResultType.FormattingError, "invalid C37118 link type");
                var type = (C37118ConnType)typeValue;
                tokenIndex++;
                // Convert.ToUInt16 throws on bad hex or an overflow; the catch below reports it
                // as a formatting error.
                var pmuId = Convert.ToUInt16(tokens[tokenIndex], 16);
                tokenIndex++;
                // An IP token that is not valid hex does not fail the parse; it becomes
                // IPAddress.None.
                var ip = (DeviceConfigEthernetTokenizer.GetIpOrNull(tokens[tokenIndex]) ?? IPAddress.None);
                tokenIndex++;
                var dataPort = Convert.ToUInt16(tokens[tokenIndex], 16);
                tokenIndex++;
                var cfgPort = Convert.ToUInt16(tokens[tokenIndex], 16);
                tokenIndex++;
                // The frame rate is read as a signed 16-bit value, so "FFFF" reads as -1.
                var frameRate = Convert.ToInt16(tokens[tokenIndex], 16);
                tokenIndex++;
                result.Links.Add(new C37118LinkConfig
                {
                    Type = type,
                    PmuId = pmuId,
                    DataPort = dataPort,
                    CfgPort = cfgPort,
                    FrameRate = frameRate,
                    UdpDestIp = ip
                });
            }
            }
            catch (Exception)
            {
                // Any exception inside the loop ends the parse here and leaves cfg.C37118
                // unchanged.
                return new ParserResult<C37118Config>(ParserResultType.FormattingError, "invalid C37118 link settings");
            }

            cfg.C37118 = result;
            return ParserResult.Success(result, 0);
        }


    }
}
