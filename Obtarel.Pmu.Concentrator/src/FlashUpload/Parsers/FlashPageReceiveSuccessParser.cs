/*
 * Parses the 15-byte page acknowledgment: "PAGE", a location character, the page start and size as
 * four hex digits each, then "OK". It returns a FlashPageSuccessResponse with the same location,
 * start and size fields the page commands put in their header. For example, "PAGEI01000040OK"
 * gives location I, start 0x0100 and size 0x0040.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashPageReceiveSuccessParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        private readonly ParserOptions _opt;
        public FlashPageReceiveSuccessParser(ParserOptions options)
            : base(options.Endian)
        {
            _opt = options;
        }

        public override int Length
        {
            get { return 15; }
        }

        public override string Cookie
        {
            get { return "PAGE"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            // Index 4 comes right after "PAGE". Only E, I, C and V pass; any other character
            // yields an Error result carrying a message.
            var type = source[4];
            switch ((char)type)
            {
                case 'E':
                case 'I':
                case 'C':
                case 'V':
                    //Notice fallthrough
                    break;
                default:
                    return new ParserResult<IFlashUploadResponse>(ParserResultType.Error,
                        "unknown flash destination char ({0}), expected E/I/C/V".FormatWith((char)type));
            }

            var pStart = source.ToHexUInt16(5);
            var pSize = source.ToHexUInt16(9);

            // Checked after the hex fields are read, so a reply without "OK" at positions 13 and
            // 14 is an Error.
            if (source[13] != 'O' || source[14] != 'K')
            {
                return new ParserResult<IFlashUploadResponse>(ParserResultType.Error, "message must end with 'OK'");
            }

            var loc = ((char)type).GetFlashLocationFromChar();
            return new ParserResult<IFlashUploadResponse>(ParserResultType.Success, new FlashPageSuccessResponse(new FlashPageInfo(loc, pStart, pSize)), Length);
        }
    }
}
