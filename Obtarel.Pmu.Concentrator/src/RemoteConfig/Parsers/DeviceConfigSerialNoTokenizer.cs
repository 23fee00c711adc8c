/*
 * Converts the serial number section of a device config to and from a single token and never
 * reports a parse failure: a token that is not exactly eight digits is replaced by "00000000"
 * before cfg.SerialNo is set.
 */
using System;
using System.Linq;
using System.Collections.Generic;


using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Parsing;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigSerialNoTokenizer : IConfigTokenizer, IHasCode
    {
        public int Code => 0xFF;
        public Type ResultType => typeof(SerialNoConfig);

        public IEnumerable<string> GetTokens(DeviceConfig item)
        {
            yield return item.SerialNo.SerialNumber;
        }

        public IParserResult ParseTokens(DeviceConfig item, IIndexable<string> tokens)
        {
            // serial number
            string serialNumber = tokens[0];

            // Example: "1234567" (seven characters) and "1234567A" both fall back to the all-zero
            // serial.
            if (serialNumber.IsNullOrEmpty() || (serialNumber.Length != 8) || serialNumber.Any(c => !Char.IsDigit(c)))
            {
                serialNumber = "00000000";
            }

            SerialNoConfig value = new SerialNoConfig() {
                SerialNumber = serialNumber,
            };

            item.SerialNo = value;

            return ParserResult.Success(value, 1);
        }
    }

}
