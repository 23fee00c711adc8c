/*
 * Converts mobile network settings (message code 12) between DeviceConfig.Mobile and five tokens.
 * APN, PIN, user name and password pass through as text, followed by the access technology as two
 * hex digits. Parsing replaces cfg.Mobile only when the access technology token converts.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigMobileTokenizerV2 : IConfigTokenizer
    {
        public int Code { get { return 12; } }
        public Type ResultType
        {
            get { return typeof(MobileConfig); }
        }

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            var item = cfg.Mobile;
            yield return item.Apn;
            yield return item.Pin;
            yield return item.Username;
            yield return item.Password;
            yield return ((int)item.AccessTech).ToString("X2");
        }

        public IParserResult ParseTokens(DeviceConfig cfg, IIndexable<string> tokens)
        {
            MobileConfig result = null;
            try
            {
                // The cast does not check that the number is a defined MobileAccessTech value; bad
                // hex throws and is returned as a failed result.
                var accessTech = (MobileAccessTech)Convert.ToInt32(tokens[4],16);
                result = new MobileConfig
                {
                    Apn = tokens[0],
                    Pin = tokens[1],
                    Username = tokens[2],
                    Password = tokens[3],
                    AccessTech = accessTech
                };
            }
            catch(Exception ex)
            {
                return new ParserResult<MobileConfig>(ex);
            }

            cfg.Mobile = result;
            return ParserResult.Success(result, 0);
        }
    }
}
