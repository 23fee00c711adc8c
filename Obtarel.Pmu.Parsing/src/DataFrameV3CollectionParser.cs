/*
 * Handles D1 packets by reusing the firmware 695 data-frame flow under the CC 02 cookie with a
 * fixed Length of 60. It changes two steps. The total packet size counts a per-frame body of 6
 * bytes plus 4 bytes per phasor. Each frame's extended data is one 16-bit word stored as a digital
 * channel.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Parsing
{
    /// <summary>
    /// Parses D1 packets.
    /// </summary>
    [CLSCompliant(false)]
    public class DataFrameV3CollectionParser : DataFrameV2_695CollectionParser
    {
        private readonly byte[] _cookie = new byte[] {0xCC, 0x2};

        public DataFrameV3CollectionParser(IParserHeaderOptions options)
            : base(options)
        {
        }

        public DataFrameV3CollectionParser()
            : this(new ParserHeaderOptions())
        {
        }

        public override int Length { get { return 60; } }
        public override byte[] CookieBytes { get { return _cookie; } }

        protected override int GetTotalPacketSize(IParserResult<IObtarelPacketHeader> headerResult)
        {
            var dataOffset = headerResult.NextOffset;
            var header = headerResult.Value;
            var numberOfFrames = header.NumberOfFrames;
            if (Options.PacketIsAlways60FramesLong)
                numberOfFrames = 60;

            // For example, 4 phasors give 6 + 16 = 22 bytes per frame. With 60 frames and a header
            // of h bytes, the total is 2 + h + 16 + 1320 + 2.
            var phasorSize = 6 + header.NumberOfPhasors * 4; //last part id+(i*2bytes),status,tripstate
            return 2 //cookie
                + dataOffset //header
                + 16 //the closing tag
                + numberOfFrames * phasorSize //body
                + 2; //post-crc
        }

        protected override int ParseExtendedData(IIndexable<byte> source, int idx, IPhasorSetup phasorSetup, RawFrame frame)
        {
            // Returns idx advanced past the word so the caller continues at the next field.
            var extFlags = Endian.ToUInt16(source, idx);
            frame.Digitals.Add(new DigitalChannel64x(extFlags));
            idx += sizeof (ushort);

            return idx;
        }
    }
}
