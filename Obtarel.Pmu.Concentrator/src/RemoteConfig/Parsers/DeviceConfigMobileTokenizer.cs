/*
 * Converts the mobile section of a device config to and from four tokens taken verbatim: APN, PIN,
 * user name and password, in that order. Nothing is converted or validated, so the parse fails
 * only if reading the tokens throws, and cfg.Mobile is replaced only after all four are read.
 */
using System;
using System.Collections.Generic;


using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Parsing;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigMobileTokenizer : IConfigTokenizer, IHasCode
    {
        public int Code => 0x01;
        public Type ResultType => typeof(MobileConfig);

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            MobileConfig item = cfg.Mobile;
            // The serializer ends each token with '\n', so a value that contains a newline would
            // come back as extra tokens.
            yield return item.Apn;
            yield return item.Pin;
            yield return item.Username;
            yield return item.Password;
        }

        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            MobileConfig config = null;

            try
            {
                config = new MobileConfig()
                {
                    Apn = tokens[0],
                    Pin = tokens[1],
                    Username = tokens[2],
                    Password = tokens[3],
                };
            }
            catch (Exception exc)
            {
                return new ParserResult<MobileConfig>(exc);
            }

            cfg.Mobile = config;

            return ParserResult.Success(config, 0);
        }
    }
}
