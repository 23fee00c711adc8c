/*
 * Reads the 12-byte little-endian packet timestamp: the message counter, a quality word and the
 * Unix second of the packet. The GPS status is not part of it; the header parser sets it from the
 * header flags.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Parsing
{
    [System.CLSCompliant(false)]
    public class TimestampParser : IParser<Timestamp>
    {
        public const int Length = 12;

        public IParserResult<Timestamp> Parse(IIndexable<byte> source)
        {
            if (source.Length < Length)
                return ParserResult<Timestamp>.NotEnoughData;

            var messageCounter = LittleEndian.ToUInt32(source, 0);
            var qualityInfo = LittleEndian.ToUInt32(source, 4);
            var unixTime = LittleEndian.ToUInt32(source, 8);

            var timestamp = new Timestamp(messageCounter, UnixTimeTag.UnixTimeToDateTimeUTC(unixTime, 0).Ticks, qualityInfo, default(GpsStatus));
            return new ParserResult<Timestamp>(timestamp, Length);
        }
    }
}
