/*
 * Matches the eleven-character reply "FWXMC READY", space included, with no payload, and reports
 * it as ReadyToReceiveXmc. Its text begins with the "FWXMC" command that FlashStartUpdateComand
 * sends for devices other than CmdI.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashXmcReadyMsgParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        public FlashXmcReadyMsgParser(ParserOptions opts)
            : base(opts.Endian)
        { }

        public override int Length
        {
            get { return Cookie.Length; }
        }

        public override string Cookie
        {
            get { return "FWXMC READY"; }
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
