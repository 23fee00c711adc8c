/*
 * Parses the reply to a table write. The reply is the configured write-table cookie, the table id
 * as hex text at offset 4, the row at offset 6, and an optional 'E' marker at offset 8. Length is
 * the cookie length plus six, and one extra byte is tolerated.
 */
using System;

using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;

namespace Obtarel.Weld.Communication.Parsers
{
    internal class WriteTableResponseParser : AsciiCookieParserBase<WriteTableResponse>
    {
        public WriteTableResponseParser() : base(Endian.Little) { }

        public override string Cookie { get { return Config.WriteTableCookie; } }
        public override int Length { get { return Config.WriteTableCookie.Length + 6; } }

        public override IParserResult<WriteTableResponse> ParseActualData(IIndexable<byte> source)
        {
            // Accepts exactly Length bytes or one more; any other length yields InvalidCookie.
            if (
                source.Length != this.Length &&
                source.Length != (this.Length + 1)
                )
            {
                return new ParserResult<WriteTableResponse>(ParserResultType.InvalidCookie, "length can only be 10 or 11");
            }

            WriteTableResponse response = new WriteTableResponse();
            // Reads the table id from hex text starting at offset 4 and the row from hex text
            // starting at offset 6.
            response.TableID     = source.ToHexByte(4);
            response.TableRow    = source.ToHexByte(6);
            // When byte 8 is 'E', ErrorCode is set to 0 and Type to InvalidCookie through
            // GetErrorTypeFromCode; otherwise both stay at their defaults.
            if (source[8] == 'E')
            {
                response.ErrorCode = 0;
                response.Type = GetErrorTypeFromCode(response.ErrorCode);
            }

            // The result consumes the whole source.
            return new ParserResult<WriteTableResponse>(response, source.Length);
        }

        private ParserResultType GetErrorTypeFromCode(int code)
        {
            // Maps every code to InvalidCookie.
            return ParserResultType.InvalidCookie;
        }
    }
}
