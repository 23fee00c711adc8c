/*
 * Extends the base header to 18 bytes by reading a little-endian phasor count at offset 16, after
 * the 16-byte base layout.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using System;

namespace Obtarel.Pmu.Parsing
{
    internal class ObtarelPacketHeaderV2Parser : ObtarelPacketHeaderParser
    {
        public ObtarelPacketHeaderV2Parser(IParserHeaderOptions options = null)
            : base(options) { }

        public override int Length
        {
            get { return 0x12; }
        }

        protected override ObtarelPacketHeader GetHeader(IIndexable<byte> source, IParserResult<Timestamp> timeParserResult)
        {
            var header = base.GetHeader(source, timeParserResult);

            var numberOfPhasors = LittleEndian.ToUInt16(source, 16);

            // Only 4, 6 or 8 phasors are accepted. Any other count throws
            // InvalidOperationException, which Parse does not catch.
            switch (numberOfPhasors)
            {
                case 4:
                case 6:
                case 8:
                    header.NumberOfPhasors = numberOfPhasors;
                    break;
                default:
                    throw new InvalidOperationException("Invalid number of phasors specified in header: " + numberOfPhasors);
            }

            return header;
        }
    }
}
