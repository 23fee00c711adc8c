/*
 * Parses the alarm list reply: a fixed 17-byte ASCII frame made of the ALIST cookie, two
 * four-digit hex fields and a four-character CRC.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.AlarmTable.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.AlarmTable.Parsers
{
    internal class PmuAlarmListParser : AsciiCookieParserBase<AlarmListInfo>
    {
        public PmuAlarmListParser()
            : base(Endian.Little)
        {
        }

        public override int Length
        {
            // 5 cookie bytes + 8 hex characters for the two 16-bit fields + 4 CRC characters = 17.
            get { return 5 + 8 + 4; }
        }

        public override string Cookie
        {
            get { return "ALIST"; }
        }

        public override bool EndsWithAsciiCrc
        {
            get { return true; }
        }

        public override IParserResult<AlarmListInfo> ParseActualData(IIndexable<byte> source)
        {
            // The oldest unacknowledged counter sits at offsets 5 to 8 and the unacknowledged
            // count at offsets 9 to 12.
            return ParserResult.Success(new AlarmListInfo
                                        {
                                            OldestUnacknowledged = source.ToHexUInt16(5),
                                            UnacknowledgedCount = source.ToHexUInt16(9),
                                        }, Length);
        }
    }
}
