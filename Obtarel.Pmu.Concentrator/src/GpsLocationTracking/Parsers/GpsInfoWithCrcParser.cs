/*
 * Parses the GPSINF reply variant that ends in a four-character CRC after the GPS text. It checks
 * the CRC, then hands the same buffer to the plain parser and shifts that result past the CRC so
 * the caller resumes after it.
 */
using System;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers
{
    class GpsInfoWithCrcParser : GpsInfoParser
    {
        public override int Length { get { return base.Length + 4; } }

        public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
        {
            // Reads the two hex length characters after the six-character cookie; values above 50
            // are rejected before the buffer size is checked.
            var msgLen = source.ToHexByte(Cookie.Length);
            if (msgLen > 50)
            {
                return new ParserResult<IPmuStateInfo>(
                    ParserResultType.Error,
                    "Gps info length is invalid: " + msgLen);
            }

            if (source.Length < Length + msgLen)
            {
                return ParserResult<IPmuStateInfo>.NotEnoughData;
            }

            // The CRC covers the header and text. For example, a text length of 20 is tested over
            // the first 28 bytes (8 + 20), and the whole frame needs 32 bytes.
            var result = new AsciiCrcTester(0, base.Length + msgLen)
                .CheckCrc(source);
            if (result.Type != ParserResultType.Ok)
            {
                return new ParserResult<IPmuStateInfo>(result.Type, result.ToString());
            }

            return base.ParseActualData(source).Offset(4);
        }
    }
}
