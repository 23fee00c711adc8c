/*
 * Combines ten flash-upload reply parsers into one CompositeParser, all built with
 * ParserOptions.Default, the same value kept in _options. Each parser recognizes one ASCII cookie
 * and yields an IFlashUploadResponse. "FWXMC READY" and "FWREADY" both yield ReadyToReceiveXmc, so
 * callers cannot tell them apart by response type.
 */
using System.Collections.Generic;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Parsers
{
    public class FlashCompositeResponseParser : CompositeParser<IFlashUploadResponse>
    {
        private readonly ParserOptions _options;
        public FlashCompositeResponseParser()
            : base(FlashCompositeResponseParser.CreateFlashParsers(ParserOptions.Default))
        {
            _options = ParserOptions.Default;
        }

        /// <summary>
        /// Static so that it can run inside the base-constructor call, before the instance exists.
        /// </summary>
        private static IEnumerable<IParser<IFlashUploadResponse>> CreateFlashParsers(ParserOptions options)
        {
            return IEnumerableExt.CreateFrom<IParser<IFlashUploadResponse>>(
                new FlashReadyMsgParser(options),
                new FlashXmcReadyMsgParser(options),
                new FlashR2ReadyMsgParser(options),
                new FlashR2WaitingMsgParser(options),
                new FlashPageReceiveSuccessParser(options),
                new FlashErrorMsgParser(options),
                new FinalCrcSuccessParser(options),
                new FinalCrcErrorParser(options),
                new FlashFinalizeAndRebootSuccessParser(options),
                new FlashFinalizeAndRebootErrorParser(options));
        }
    }
}
