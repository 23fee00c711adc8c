/*
 * Converts the C37.118 link list of a device config to and from flat string tokens: a decimal link
 * count, then five tokens per link (decimal connection type, then PMU ID, data port, configuration
 * port and frame rate in hex). ParseTokens walks the same sequence with a running index and builds
 * a new C37118Config, assigning it to cfg.C37118 only after every link has parsed, so a rejected
 * message leaves the previous links in place.
 */
using System;
using System.Collections.Generic;


using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Parsing;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigC37118Tokenizer : IConfigTokenizer, IHasCode
    {
        public int Code => 0x04;
        public Type ResultType => typeof(C37118Config);

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            C37118Config item = cfg.C37118;

            yield return item.Links.Count.ToString();

            foreach (C37118LinkConfig link in item.Links)
            {
                yield return ((int)link.Type).ToString();
                yield return link.PmuId.ToString("X4");
                yield return link.DataPort.ToString("X4");
                yield return link.CfgPort.ToString("X4");
                // A negative frame rate is written as its two's-complement hex, e.g. -1 as "FFFF",
                // which Convert.ToInt16 with base 16 reads back as -1.
                yield return link.FrameRate.ToString("X4");
            }
        }

        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            int numLinksShort = 0;

            // The count must be a decimal integer from 0 to 16; anything else stops parsing before
            // any link is read.
            if (!Int32.TryParse(tokens[0], out numLinksShort) || (numLinksShort < 0) || (numLinksShort > 16))
            {
                return new ParserResult<C37118Config>(ParserResultType.Fatal, "invalid number of links");
            }

            // k is the index of the next unread token; link i starts at token 1 + 5*i, so with two
            // links the first uses tokens 1 to 5 and the second tokens 6 to 10.
            int k = 1;
            C37118Config config = new C37118Config();

            try
            {
            for (int i = 0; i < numLinksShort; i++)
            {
                // type
                byte linkTypeByte = 0;

                // The link type is decimal and limited to 0 to 3 before it is cast to
                // C37118ConnType.
                if (!Byte.TryParse(tokens[k], out linkTypeByte) || (linkTypeByte < 0) || (linkTypeByte > 3))
                {
                    return new ParserResult<C37118Config>(ParserResultType.Fatal, "invalid C37118 link type");
                }
                C37118ConnType type = (C37118ConnType)linkTypeByte;

                k++;

                // PMU ID
                ushort pmuId = Convert.ToUInt16(tokens[k], 16);
                k++;

                // data port
                ushort dataPort = Convert.ToUInt16(tokens[k], 16);
                k++;

                // CFG port
                ushort cfgPort = Convert.ToUInt16(tokens[k], 16);
                k++;

                // frame rate
                short frameRate = Convert.ToInt16(tokens[k], 16);
                k++;

                C37118LinkConfig link = new C37118LinkConfig()
                {
                    Type = type,
                    PmuId = pmuId,
                    DataPort = dataPort,
                    CfgPort = cfgPort,
                    FrameRate = frameRate,
                    UdpDestIp = null,
                };

                config.Links.Add(link);
            }
            }
            catch (Exception exc)
            {
                return new ParserResult<C37118Config>(exc);
            }

            cfg.C37118 = config;

            return ParserResult.Success(config, 0);
        }
    }
}
