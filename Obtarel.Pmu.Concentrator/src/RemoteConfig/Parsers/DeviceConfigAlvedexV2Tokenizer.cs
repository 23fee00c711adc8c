using System;
using System.Collections.Generic;


using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Parsing;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    /// <summary>
    /// Second Alvedex layout (code 0x09): link type and Ethernet port are added to the three fields
    /// of the code 0x02 layout.
    /// </summary>
    public class DeviceConfigAlvedexV2Tokenizer : IConfigTokenizer, IHasCode
    {
        public int Code => 0x09;
        public Type ResultType => typeof(AlvedexConfig);

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            AlvedexConfig item = cfg.Alvedex;
            yield return ((int)item.Type).ToString();
            yield return item.PmuId.ToString("X4");
            yield return item.Host;
            yield return item.GprsPort.ToString("X4");
            yield return item.EthernetPort.ToString("X4");
        }

        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            AlvedexConfig config = null;

            try
            {
                byte typeByte = 0;

                // Only link types 0 and 1 are accepted; any other token fails the parse before the
                // config is built.
                if (!Byte.TryParse(tokens[0], out typeByte) || (typeByte < 0) || (typeByte > 1))
                {
                    return new ParserResult<AlvedexConfig>(ParserResultType.Fatal, "invalid Alvedex link type");
                }

                AlvedexLinkType type = (AlvedexLinkType)typeByte;

                config = new AlvedexConfig()
                {
                    Type = type,
                    PmuId = Convert.ToUInt16(tokens[1], 16),
                    Host = tokens[2],
                    GprsPort = Convert.ToUInt16(tokens[3], 16),
                    EthernetPort = Convert.ToUInt16(tokens[4], 16),
                };
            }
            catch (Exception exc)
            {
                return new ParserResult<AlvedexConfig>(exc);
            }

            // The device config is only changed after every field has parsed, so a failure leaves
            // the old Alvedex settings in place.
            cfg.Alvedex = config;

            return ParserResult.Success(config, 5);
        }
    }
}
