/*
 * Parses the device's firmware error reply: "FWERR", a two-hex-digit reason code, then five 16-bit
 * values of four hex digits each. The result is a FlashErrorResponse holding the mapped reason,
 * the raw code and the five values.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    class FlashErrorMsgParser : AsciiCookieParserBase<IFlashUploadResponse>
    {
        public FlashErrorMsgParser(ParserOptions opts) : base(opts.Endian)
        { }

        public override int Length
        {
            // 5 cookie characters + 2 reason digits + 5 × 4 value digits = 27 bytes.
            get { return Cookie.Length + 2 + 20; }
        }

        public override string Cookie
        {
            get { return "FWERR"; }
        }

        public override IParserResult<IFlashUploadResponse> ParseActualData(IIndexable<byte> source)
        {
            // The source is indexed from the start of the message, cookie included, so reading
            // begins right after "FWERR".
            var start = Cookie.Length;
            var reason = source.ToHexByte(start);
            start += 2;
            var responseType = ParseReason(reason);
            var header = new ushort[5];
            for (var i = 0; i < 5; i++)
            {
                header[i] = source.ToHexUInt16(start);
                start += 4;
            }
            var response = new FlashErrorResponse(responseType, reason, header);
            return new ParserResult<IFlashUploadResponse>(ParserResultType.Success, response, this.Length);
        }

        /// <summary>
        /// Codes 1 to 5 map to named errors, while 0 and anything above 5 give FwError_Unknown; the
        /// raw byte still reaches the response either way. For example, "03" yields
        /// FwError_PageProgrammedCrc.
        /// </summary>
        private FlashResponseType ParseReason(byte b)
        {
            switch (b)
            {
                case 1: return FlashResponseType.FwError_StartedByDiffSource;
                case 2: return FlashResponseType.FwError_PageProgedNewDataDiff;
                case 3: return FlashResponseType.FwError_PageProgrammedCrc;
                case 4: return FlashResponseType.FwError_UnexpectedSequence;
                case 5: return FlashResponseType.FwError_DeviceRefusedProgramming;
                default: return FlashResponseType.FwError_Unknown;
            }
        }
    }
}
