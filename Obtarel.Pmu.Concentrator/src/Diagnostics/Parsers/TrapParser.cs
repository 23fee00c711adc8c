/*
 * Turns a record that starts with the ASCII cookie trap into a TrapMsg holding the text that
 * follows the cookie.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Parsers
{
    internal class TrapParser : AsciiCookieParserBase<Messages.TrapMsg>
    {
        private static readonly ILog Log = Logger.Get<PeekParser>();

        public override string Cookie => "trap";

        public override int Length => 4;

        public TrapParser() : base(Conversion.Endian.Little)
        {
        }

        public override IParserResult<Messages.TrapMsg> ParseActualData(IIndexable<byte> source)
        {
            // The four cookie bytes are skipped and the rest is converted to sanitized ASCII text;
            // the whole source length is reported as consumed.
            return ParserResult.Success(new Messages.TrapMsg(source.Skip(4).ToAsciiSanitizedString()), source.Length);
        }
    }
}
