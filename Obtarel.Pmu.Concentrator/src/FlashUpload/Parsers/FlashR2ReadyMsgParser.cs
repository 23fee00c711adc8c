/*
 * Matches the seven-character reply "FWREADY", which has nothing after the cookie. It is reported
 * as a FlashSimpleResponse of type ReadyToReceiveXmc, the same type FlashXmcReadyMsgParser gives
 * "FWXMC READY".
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashR2ReadyMsgParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        public FlashR2ReadyMsgParser(ParserOptions opts)
            : base(opts.Endian)
        { }

        public override int Length
        {
            get { return Cookie.Length; }
        }

        public override string Cookie
        {
            get { return "FWREADY"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            return new ParserResult<IFlashUploadResponse>(
                ParserResultType.Success,
                new FlashSimpleResponse(FlashResponseType.ReadyToReceiveXmc),
                Length);
        }
    }
}
