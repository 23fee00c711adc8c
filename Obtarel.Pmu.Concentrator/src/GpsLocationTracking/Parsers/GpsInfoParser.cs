/*
 * Parses the plain GPSINF reply: the six-character cookie followed by a GPS location block, which
 * GpsLocationParser reads from just after the cookie. Length 8 covers the cookie plus the two
 * length characters.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers
{
    class GpsInfoParser : AsciiCookieParserBase<IPmuStateInfo>
    {
        public GpsInfoParser() : base(ParserOptions.Default.Endian)
        {}

        public override int Length { get { return 8; } }

        public override string Cookie { get { return "GPSINF"; } }

        public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
        {
            var gpsLocPsr = new GpsLocationParser();
            // On success the location parser's next offset is increased by 6 to count the cookie.
            // On failure its type, message, offset and exception pass through unchanged, wrapped
            // with whatever location it returned.
            var result = gpsLocPsr.Parse(source.Offset(6));

            if (result.Type == ParserResultType.Ok)
            {
                return new ParserResult<IPmuStateInfo>(new PmuStateInfo
                {
                    GpsLocation = result.Value
                }, result.NextOffset + 6);
            }

            return new ParserResult<IPmuStateInfo>(result.Type, new PmuStateInfo { GpsLocation = result.Value }, result.Message, result.NextOffset, result.Exception);
        }
    }
}
