/*
 * Matches the nine-character reply "FWWAITING"; Length equals the cookie length, so no payload
 * follows. The result is a FlashSimpleResponse of type R2WaitingEraseRequest.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashR2WaitingMsgParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        public FlashR2WaitingMsgParser(ParserOptions opts)
            : base(opts.Endian)
        { }

        public override int Length
        {
            get { return Cookie.Length; }
        }

        public override string Cookie
        {
            get { return "FWWAITING"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            return new ParserResult<IFlashUploadResponse>(
                ParserResultType.Success,
                new FlashSimpleResponse(FlashResponseType.R2WaitingEraseRequest),
                Length);
        }
    }
}
