/*
 * Chooses the GPS info message format by firmware version: a value of 149 or more from fwProvider
 * selects the CRC-checked parser, and any lower value selects the plain one. Parse only forwards
 * to the versioned parser built once in the constructor.
 */
using System;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers
{
    public class GpsInfoVersionedParser : IParser<IPmuStateInfo>
    {
        private readonly IParser<IPmuStateInfo> _parser;

        public GpsInfoVersionedParser(Func<int> fwProvider)
        {
            _parser = VersionedParser
                .ForMessage<IPmuStateInfo>(true)
                .UsingVersionProvider(fwProvider)
                    .IfVersionAtLeast(149).ThenUse(new GpsInfoWithCrcParser())
                    .OtherwiseUse(new GpsInfoParser())
                .Create();
        }

        public IParserResult<IPmuStateInfo> Parse(IIndexable<byte> source)
        {
            return _parser.Parse(source);
        }
    }
}
