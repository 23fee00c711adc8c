/*
 * Matches the eight-character reply "FWPROGER" and reports it as a FlashSimpleResponse of type
 * FinalizeError.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashFinalizeAndRebootErrorParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        public FlashFinalizeAndRebootErrorParser(ParserOptions opts)
            : base(opts.Endian)
        { }

        public override int Length
        {
            // Length equals the cookie length, so the reply is the cookie alone and all eight
            // bytes are consumed.
            get { return Cookie.Length; }
        }

        public override string Cookie
        {
            get { return "FWPROGER"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            return new ParserResult<IFlashUploadResponse>(
                ParserResultType.Success,
                new FlashSimpleResponse(FlashResponseType.FinalizeError),
                Length);
        }
    }
}
