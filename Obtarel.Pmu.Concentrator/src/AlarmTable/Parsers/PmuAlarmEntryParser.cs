/*
 * Parses an alarm entry reply: a fixed 37-byte ASCII frame made of the ALARM cookie, 28 hex
 * characters of fields and a four-character CRC. The fields are read in order at fixed offsets and
 * turned into a PmuAlarmEntry stamped with the device id given at construction. The Unix seconds
 * and fraction are converted to UTC ticks.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.AlarmTable.Parsers
{
    internal class PmuAlarmEntryParser : AsciiCookieParserBase<PmuAlarmEntry>
    {
        private readonly int _pmuId;
        public PmuAlarmEntryParser(int pmuId)
            : base(Endian.Little)
        {
            _pmuId = pmuId;
        }

        public override int Length
        {
            // 5 cookie bytes + 28 hex characters (4 + 8 + 4 + 4 + 4 + 4) + 4 CRC characters = 37.
            get { return 5 + 28 + 4; }
        }

        public override string Cookie
        {
            get { return "ALARM"; }
        }

        public override bool EndsWithAsciiCrc
        {
            get { return true; }
        }

        public override IParserResult<PmuAlarmEntry> ParseActualData(IIndexable<byte> source)
        {
            // Starts after the five cookie characters. Each 16-bit field takes four hex characters
            // and the timestamp takes eight, giving field offsets 5, 9, 17, 21, 25 and 29, with
            // the fields ending at 33.
            var i = 5;
            ushort eid = source.ToHexUInt16(i);
            i += 4;
            uint timestamp = source.ToHexUInt32(i);
            i += 8;
            ushort fraction = source.ToHexUInt16(i);
            i += 4;
            ushort tflags = source.ToHexUInt16(i);
            i += 4;
            ushort tval = source.ToHexUInt16(i);
            i += 4;
            ushort skipped = source.ToHexUInt16(i);
            i += 4;

            return ParserResult.Success(new PmuAlarmEntry
                                        {
                                            EventId = eid,
                                            PmuId = _pmuId,
                                            EventTimestamp = UnixTimeTag.UnixTimeToDateTimeUTC(timestamp, fraction).Ticks,
                                            TypeFlags = tflags,
                                            TriggerValue = tval,
                                            NumAlarmsSkipped = skipped,
                                        }, Length);
        }
    }
}
