/*
 * Recognizes the five-character reply "CRCER" and turns it into a FlashFinalCrcResponse of type
 * CrcCheckError, with both numeric fields set to zero.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FinalCrcErrorParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        private readonly ParserOptions _opt;
        public FinalCrcErrorParser(ParserOptions options)
            : base(options.Endian)
        {
            _opt = options;
        }

        public override int Length
        {
            // Length equals the cookie length, so nothing follows "CRCER" and all five bytes are
            // consumed.
            get { return 5; }
        }

        public override string Cookie
        {
            get { return "CRCER"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            return new ParserResult<IFlashUploadResponse>(
                ParserResultType.Success,
                new FlashFinalCrcResponse(FlashResponseType.CrcCheckError, 0, 0),
                Length);
        }
    }
}
