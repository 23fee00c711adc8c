/*
 * Reads a GPS location block: two hex length characters, then that many ASCII characters holding
 * latitude, hemisphere, longitude and hemisphere separated by commas. A zero length yields an Ok
 * result with the invalid location and consumes only the two length characters. Lengths over 50, a
 * token count other than four and unparsable coordinates return errors labelled as HELLO message
 * parse errors.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers
{
    internal class GpsLocationParser : IParser<GpsLocation>
    {
        readonly Endian _endian = ParserOptions.Default.Endian;

        public IParserResult<GpsLocation> Parse(IIndexable<byte> source)
        {
            var infoLen = source.ToHexByte(0);

            if (infoLen == 0)
            {
                return new ParserResult<GpsLocation>(ParserResultType.Ok, GpsLocation.Invalid, 2);
            }

            if (infoLen > 50)
            {
                return new ParserResult<GpsLocation>(ParserResultType.Error, GetLogError("Gps info length is invalid: " + infoLen));
            }

            // end is the total number of bytes consumed: a length of 22 needs 24 bytes and gives a
            // next offset of 24.
            var end = 2 + infoLen;

            if (source.Length < end)
            {
                return ParserResult<GpsLocation>.NotEnoughData;
            }

            var gpsInfo = source.Offset(2, infoLen).ToAsciiString();
            // Used only in error messages, with the declared length appended.
            var gpsInfoSanitized = source.Offset(2, infoLen).ToAsciiSanitizedString() + " (len: " + infoLen + ")";
            var tokens = gpsInfo.Split(',');

            if (tokens.Length != 4)
            {
                return new ParserResult<GpsLocation>(ParserResultType.Error, GetLogError("Gps info does not contain 4 tokens: " + gpsInfoSanitized));
            }

            double lat, lon;
            // For example, "4807.038,N,01131.000,E" gives latitude 48.1173 and longitude 11.5167.
            if (!NmeaLocationParser.TryParse(tokens[0], tokens[1], out lat)
                || !NmeaLocationParser.TryParse(tokens[2], tokens[3], out lon))
            {
                return new ParserResult<GpsLocation>(ParserResultType.Error, GetLogError("Cannot parse GPS lat/lon: [" + gpsInfoSanitized + "]"));
            }

            return new ParserResult<GpsLocation>(new GpsLocation("Received from device", lat, lon), end);
        }

        private string GetLogError(string msg)
        {
            return "ERROR parsing HELLO message: " + msg;
        }
    }
}
