/*
 * Turns a finalize reply into a FinalizeResult. A 6-byte frame with "OK" at indexes 4 and 5 means
 * success, and a 10-byte frame with "ER" there means failure plus an error code.
 */
using Obtarel.Collections;
using Obtarel.Commands;
using Obtarel.Conversion;
using Obtarel.Serialization;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
    internal class FinalizeResponseParser : AsciiCookieParserBase<FinalizeResult>
    {
        public FinalizeResponseParser() : base(Endian.Little)
        {
        }

        public override string Cookie => "PROG";

        public override int Length => 6;

        public override IParserResult<FinalizeResult> ParseActualData(IIndexable<byte> source)
        {
            var result = new FinalizeResult();
            if (source.Length == 10)
            {
                if (source[4] != 'E' || source[5] != 'R')
                    return ParserResult<FinalizeResult>.UnsupportedData;
                result.Success = false;
                // The code is read from index 6 onward, which is the last four bytes of the
                // 10-byte frame.
                result.ErrorCode = source.ToHexUInt16(6);
            }
            else if (source.Length == 6)
            {
                if (source[4] != 'O' || source[5] != 'K')
                    return ParserResult<FinalizeResult>.UnsupportedData;
                result.Success = true;
            }

            // Reports the whole source as consumed.
            return ParserResult.Success(result, source.Length);
        }
    }
}
