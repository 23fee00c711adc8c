/*
 * Decodes a profiler dump: a zero-terminated name, then a 64-bit counter and three 32-bit fields,
 * with the timing values scaled by 1/140.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Diagnostics.Messages;
using log4net;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Parsers
{
    internal class ProfilerDumpParser : AsciiCookieParserBase<ProfilerDump>
    {
        public override String Cookie { get { return "prfd"; } }
        public override int Length { get { return 24; } }

        public ProfilerDumpParser() : base(Endian.Little) {}

        public override IParserResult<ProfilerDump> ParseActualData(IIndexable<byte> source)
        {
            //calculate the index of the end of the nullterm string. Then parse it. 
            var indexNullTerm = source.IndexOf((byte)0);
            if (indexNullTerm < 0)
            {
                return ParserResult<ProfilerDump>.Error("profiler dump msg doesn't contain null-terminator");
            }
            // The name runs from byte 4 up to the terminator, so the name "abc" puts the zero at 7
            // and the numeric fields at 8, 16, 20 and 24.
            var profName = source.Offset(4,indexNullTerm-4).ToAsciiString();

            var offset = indexNullTerm + 1 ;
            var counter = Endian.ToUInt64(source, offset); 
            offset += 8;

            var loopCount = Endian.ToUInt32(source, offset);
            offset += 4;

            var cpuTime = Endian.ToUInt32(source, offset) / 140.0f; 
            offset += 4;

            var realTime = Endian.ToUInt32(source, offset) / 140.0f;
            offset += 4;

            // This is computed in double precision, so a loop count of 0 yields Infinity, or NaN
            // when the counter is also 0, rather than an exception.
            var realAvgInMicroSeconds = (float)((counter / 140.0) / loopCount);

            // The end offset is returned as the consumed length: the terminator index plus 21,
            // which is 28 for the "abc" example.
            return ParserResult.Success(new ProfilerDump(profName, loopCount, realAvgInMicroSeconds, cpuTime, realTime), offset);
            
        }
    }
}
