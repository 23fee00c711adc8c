/*
 * Converts the Alvedex section of a device config to and from three string tokens: PMU ID and GPRS
 * port as at-least-four-digit uppercase hex, and the host as given. ParseTokens reads them in the
 * same order and replaces cfg.Alvedex only when all three convert.
 */
using System;
using System.Collections.Generic;


using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Parsing;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigAlvedexTokenizer : IConfigTokenizer, IHasCode
    {
        public int Code => 0x02;
        public Type ResultType => typeof(AlvedexConfig);

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            AlvedexConfig item = cfg.Alvedex;
            yield return item.PmuId.ToString("X4");
            yield return item.Host;
            yield return item.GprsPort.ToString("X4");
        }

        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            AlvedexConfig config = null;

            try
            {
                config = new AlvedexConfig()
                {
                    PmuId = Convert.ToUInt16(tokens[0], 16),
                    Host = tokens[1],
                    GprsPort = Convert.ToUInt16(tokens[2], 16),
                };
            }
            catch (Exception exc)
            {
                return new ParserResult<AlvedexConfig>(exc);
            }

            cfg.Alvedex = config;

            // Reports three tokens consumed; a bad hex field such as "12G4" makes Convert throw,
            // and the catch returns that exception as the result instead.
            return ParserResult.Success(config, 3);
        }
    }
}
