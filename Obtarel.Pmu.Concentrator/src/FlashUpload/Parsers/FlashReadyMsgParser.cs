/*
 * Matches the twelve-character reply "FWUPDT READY", space included, with no payload, and reports
 * it as ReadyToReceive. Its text begins with the "FWUPDT" command that FlashStartUpdateComand
 * sends for CmdI devices.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashReadyMsgParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        public FlashReadyMsgParser(ParserOptions opts)
            : base(opts.Endian)
        { }

        public override int Length
        {
            get { return Cookie.Length; }
        }

        public override string Cookie
        {
            get { return "FWUPDT READY"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            return new ParserResult<IFlashUploadResponse>(
                ParserResultType.Success,
                new FlashSimpleResponse(FlashResponseType.ReadyToReceive),
                Length);
        }
    }
}
