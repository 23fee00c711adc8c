/*
 * Converts the digital output alarm settings (message code 6) between DeviceConfig.Digitals and
 * tokens: a decimal count followed by one token per output. Parsing accepts at most eight outputs,
 * each "1" (closed on alarm) or "0" (normal). It replaces item.Digitals only when every output is
 * valid; for example, tokens "3","1","0","1" give three statuses.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Remoting.DTOs;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    /// <summary>
    /// A tokenizer is responsible for reading/writing tokens to a DeviceConfig command,
    /// as well as parsing responses during configuration sessions.
    /// </summary>
    public class DeviceConfigDigitalsConfigTokenizer : IConfigTokenizer
    {
        // IConfigTokenizer stuff ------------------------
        public int Code { get { return 6; } }

        public Type ResultType
        {
            get { return typeof(Obtarel.Pmu.Remoting.DTOs.DigitalsConfig); }
        }

        public IEnumerable<string> GetTokens(DeviceConfig item)
        {
            yield return item.Digitals.DigitalStatuses.Count.ToString();
            foreach (var digitalCfg in item.Digitals.DigitalStatuses)
            {
                // Written as the enum's numeric value; ParseTokens accepts only "0" and "1" back.
                yield return ((int)digitalCfg).ToString();
            }
        }

        public IParserResult ParseTokens(DeviceConfig item, IIndexable<string> tokens)
        {
            var digitalCount = 0;
            if (!Int32.TryParse(tokens[0], out digitalCount) || digitalCount < 0 || digitalCount > 8)
                return new ParserResult<DigitalsConfig>(ParserResultType.FormattingError,
                    string.Format("invalid number of digitals {0}", digitalCount));

            // Guards the loop below against reading past the supplied tokens; any tokens beyond
            // count + 1 are ignored.
            if(tokens.Length < digitalCount+1)
                return new ParserResult<DigitalsConfig>(ParserResultType.FormattingError,
                    string.Format("number of tokens ({0}) does not match token count ({1}) + 1",tokens.Length, digitalCount));

            var cfg = new DigitalsConfig();
            for (int i = 0; i < digitalCount; i++)
            {
                var configValue = tokens[1+i];
                // Any other text, such as "2" or an empty string, rejects the whole message.
                if (configValue != "1" && configValue != "0")
                    return new ParserResult<DigitalsConfig>(ParserResultType.FormattingError,
                        string.Format("invalid do setting at idx {0}", i));

                cfg.DigitalStatuses.Add(tokens[1+i] == "1"
                    ? DigitalOutputAlarmConfig.DigitalClosedOnAlarm
                    : DigitalOutputAlarmConfig.Normal);
            }

            item.Digitals = cfg;

            return ParserResult.Success(cfg, 1);
        }
    }
}
