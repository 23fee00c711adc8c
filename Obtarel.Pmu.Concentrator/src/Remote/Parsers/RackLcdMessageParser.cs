/*
 * Parses a rack LCD reply marked by the LCD: cookie. The fixed Length of 45 bytes matches the
 * 4-byte cookie plus 41 bytes: a 20-character line, an LF and a second 20-character line. The
 * result is a two-line RackLcdMessage.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator.Remote.Parsers
{
    public class RackLcdMessageParser : AsciiCookieParserBase<RackLcdMessage>
    {
        public RackLcdMessageParser() : base(Conversion.Endian.Little) { }

        public override string Cookie => "LCD:";

        public override int Length => (Cookie.Length + 41);

        public override IParserResult<RackLcdMessage> ParseActualData(IIndexable<byte> dataOnly)
        {
            using (var builderUnit = StringBuilderPool.GetPooledObject256("ParseActualData"))
            {
                var sb = builderUnit.Object;

                // The first four bytes are skipped. Byte 223 becomes an apostrophe, and any other
                // byte outside 32–127 except LF becomes a question mark.
                for (int i = 4; i < dataOnly.Length; i++)
                {
                    char ch = (char)dataOnly[i];
                    if (ch == (char)223)
                    {
                        ch = '\'';
                    }
                    else if ((ch != '\n') && ((ch < ' ') || (ch > (char)127)))
                    {
                        ch = '?';
                    }

                    sb.Append(ch);
                }
                var content = sb.ToString();

                // Exactly one LF must be present. Each line shorter than 20 characters is padded
                // with question marks, so a 17-character line gains three, while longer lines are
                // kept whole.
                var lines = content.Split('\n');
                if (lines.Length != 2)
                {
                    return ParserResult<RackLcdMessage>.Error("expected two lines separated by LF");
                }

                if (lines[0].Length < 20)
                {
                    lines[0] += new string('?', 20 - lines[0].Length);
                }

                if (lines[1].Length < 20)
                {
                    lines[1] += new string('?', 20 - lines[1].Length);
                }

                // The whole input is reported as consumed.
                return ParserResult.Success(new RackLcdMessage(lines), dataOnly.Length);
            }
        }
    }
}
