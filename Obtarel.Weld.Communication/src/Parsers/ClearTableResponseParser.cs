/*
 * Parses the device's reply to a clear-table command. The cookie comes from configuration, and the
 * expected length is that cookie plus two bytes. A reply three bytes longer carries an 'E' marker
 * and an error code.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;

namespace Obtarel.Weld.Communication.Parsers
{
    class ClearTableResponseParser : AsciiCookieParserBase<ClearTableResponse>
    {
        public ClearTableResponseParser() : base(Endian.Little)
        {
            
        }

        public override string Cookie
        {
            get { return Config.ClearTableCookie; }
        }

        public override int Length
        {
            get { return Config.ClearTableCookie.Length + 2; }
        }

        public override IParserResult<ClearTableResponse> ParseActualData(IIndexable<byte> source)
        {
            // check length first
            if (source.Length != Length &&
                source.Length != Length + 3) 
                return new ParserResult<ClearTableResponse>(ParserResultType.TotalInvalidData, "length can only be 4 or 7");

            ClearTableResponse result = new ClearTableResponse();

            // check if command string is 'E'
            if (source[4] == (byte)'E')
            {
                result.ErrorCode = source.ToHexByte(5);
                // The mapping returns TotalInvalidData for every code, so any error reply gets
                // that type.
                result.Type = GetErrorTypeFromCode(result.ErrorCode);
            }
           
            // The consumed length is source.Length, so either accepted size is consumed whole.
            return new ParserResult<ClearTableResponse>(result, source.Length);
            
        }

        private ParserResultType GetErrorTypeFromCode(int code)
        {
            return ParserResultType.TotalInvalidData;
        }
    }
}
