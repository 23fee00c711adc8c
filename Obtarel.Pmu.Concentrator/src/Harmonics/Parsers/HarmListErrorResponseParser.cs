/*
 * Parses the ASCII HRMINF error reply for a harmonic-list request into a HarmListResponse that
 * carries the error code. The frame length and field meaning depend on the PMU's
 * extended-harmonic-aggregate capability. In extended mode the eight hex digits after the cookie
 * are a counter, and the reply also holds a last-saved counter and a capacity, with the time left
 * at 0. In the other mode those digits are a Unix timestamp, checked against the 2014 cutoff and
 * stored as ticks with counter 0.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Pmu.Concentrator.Harmonics.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator.Harmonics.Parsers
{
    public class HarmListErrorResponseParser : AsciiCookieParserBase<HarmListResponse>
    {
        private readonly PmuLog Log;

        private readonly int _pmuId;
        private readonly IPmuContext _ctx;

        public override string Cookie
        {
            get { return "HRMINF"; }
        }

        public override int Length
        {
            get
            {
                if (_ctx.Capabilities.SupportsExtendedHarmonicAggregates)
                {
                    // Layout by character: cookie 0-5, eight hex digits at 6, ERR at 14-16,
                    // two-digit code at 17, eight digits at 19, four at 27, then a four-digit CRC,
                    // which makes 35 characters; the short form stops after the code and is 23.
                    return "HRMINFxxxxxxxxERRnnaaaaaaaabbbbcccc".Length; 
                }
                else
                {
                    return "HRMINFxxxxxxxxERRnncccc".Length;
                }
                
            }
        }

        public override bool EndsWithAsciiCrc
        {
            get { return true; }
        }


        public HarmListErrorResponseParser(IPmuContext ctx)
            : base(Endian.Little)
        {
            this._ctx = ctx;
            _pmuId = ctx.PmuId;
            Log = ctx.CreateLogger(typeof(HarmListErrorResponseParser));
        }

        public override IParserResult<HarmListResponse> ParseActualData(IIndexable<byte> source)
        {

            // In extended mode this field is read as the counter, not as a time.
            var unixTime = source.ToHexUInt32(6);
            var err = source.ToHexByte(17);

            if (_ctx.Capabilities.SupportsExtendedHarmonicAggregates)
            {
                var parsedCounter = unixTime;
                var lastSavedCounter = source.ToHexUInt32(19);
                var capacity = source.ToHexUInt16(27);
                return ParserResult.Success(new HarmListResponse(_pmuId, 0, parsedCounter)
                {
                    ErrorCode = err,
                    Capacity = capacity,
                    LastSavedCounter = lastSavedCounter
                }, Length);
            }


            var time = new UnixTimeTag(unixTime).ToDateTime(DateTimeKind.Utc);
            // A timestamp before 2014 is treated as a garbled frame and returned as Corrupted, not
            // as a success.
            if (time < new DateTime(2014, 1, 1))
            {
                var reason = "Invalid timestamp received ({0})".FormatWith(time);
                Log.Error(reason);
                return new ParserResult<HarmListResponse>(ParserResultType.Corrupted, reason);
            }

            var ticks = time.Ticks;
            var message = new HarmListResponse(_pmuId, ticks, 0) { ErrorCode = err };

            Log.Info("Parsed: ", message.ToString());

            // The whole fixed Length is reported as consumed, CRC included.
            return ParserResult.Success(message, Length);
        }

    }
}
