/*
 * Decodes a fixed 49-byte little-endian frame, marked by the two cookie bytes, into a
 * CTriggerEvent. The base class is told the frame ends in a binary CRC. ParseActualData reads each
 * field at a fixed offset and rejects the frame on a wrong length or version.
 */
using System;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.CSockets.Messages;

namespace Obtarel.Pmu.Concentrator.CSockets.Parsers
{
    class CTriggerEventParser : BinaryCookieParserBase<CTriggerEvent>
    {
        private static readonly byte[] _cookie = new byte[] { 0xB1, 0xB0 };

        public CTriggerEventParser() : base(Conversion.Endian.Little) { }

        public override bool EndsWithBinaryCrc => true;

        public override byte[] CookieBytes => _cookie;

        /// <summary>
        /// The fields read below end at offset 46, which leaves bytes 47 and 48 for the trailing
        /// CRC.
        /// </summary>
        public override int Length => 49;

        public override IParserResult<CTriggerEvent> ParseActualData(Obtarel.Collections.IIndexable<byte> source)
        {
            var t = new CTriggerEvent();

            //Length (16-bit unsigned integer)
            var strlen = Endian.ToUInt16(source, 2);
            // The declared length must equal 49 exactly, so a longer or shorter value is a parser
            // error rather than a request for more data.
            if (strlen != Length)
            {
                return new ParserResult<CTriggerEvent>(ParserResultType.ParserError, $"Invalid length: {strlen}");
            }

            // The 32-bit unsigned id is widened to long, so values up to 4294967295 keep their
            // sign.
            t.Id = Endian.ToUInt32(source, 4);
            t.Version = source[8];
            // Only version 1 is accepted.
            if (t.Version != 1)
            {
                return new ParserResult<CTriggerEvent>(ParserResultType.ParserError, $"Incompatible version: {t.Version}");
            }
            //Event Type
            t.Type = (CEventType)source[9];
            //Event Source
            t.Source = (CEventSource)source[10];
            //Time first exceeded
            t.FirstTimeOverThreshold = TryParseTimestamp(source, 11);
            //Time Event triggered
            t.TimeTriggered = TryParseTimestamp(source, 19);
            //Time Event ended
            t.TimeEnded = TryParseTimestamp(source, 27);
            //start value
            t.StartValue = Endian.ToSingle(source, 35);
            //max value
            t.MaxValue = Endian.ToSingle(source, 39);
            t.OtherValue = Endian.ToSingle(source, 43);

            // A successful parse consumes strlen bytes, which is always 49 here.
            return ParserResult.Success(t, strlen);
        }

        /// <summary>
        /// Reads an 8-byte value as a Windows FILETIME (100-ns ticks since 1601 UTC). Zero,
        /// negative or over-limit values give DateTime.MinValue instead of letting FromFileTimeUtc
        /// throw.
        /// </summary>
        private DateTime TryParseTimestamp(Obtarel.Collections.IIndexable<byte> source, int idx)
        {
            var datum = Endian.ToInt64(source, idx);
            if (datum <= 0 || datum > 2650467743999999999L)
                return DateTime.MinValue;

            return DateTime.FromFileTimeUtc(datum);
        }
    }
}
