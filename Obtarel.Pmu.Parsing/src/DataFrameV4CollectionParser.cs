/*
 * Handles D2 packets. It extends the D1 parser with a 32-bit scaling word after each frame's
 * digital word. Each 4-bit nibble of that word selects a power-of-two divisor for one phasor. The
 * vector-to-nibble mapping depends on whether neutrals are included, and currents are scaled only
 * when present. Two identical lookup tables of 16 reciprocals, built once, turn each nibble into a
 * multiplier.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using System.Runtime.CompilerServices;

namespace Obtarel.Pmu.Parsing
{
    /// <summary>
    /// Parser for Station+ D2 packets.
    /// Also D2 always contains 60 frames per packet.
    /// </summary>
    [CLSCompliant(false)]
    public class DataFrameV4CollectionParser : DataFrameV3CollectionParser
    {
        private readonly byte[] _cookie = new byte[] {0xCC, 0x3};

        // factors are here because they need to be exact (by default, multiply is faster than divide)
        // to ensure hi-performance, different factors are here even if they are identical.
        private static float[] IShiftFactors = GenerateFactorsI();
        private static float[] UShiftFactors = GenerateFactorsU();

        public DataFrameV4CollectionParser(IParserHeaderOptions options)
            : base(options)
        {
        }

        public DataFrameV4CollectionParser()
            : this(new ParserHeaderOptions())
        {
        }

        /// <summary>
        /// Always 60 frames per packet for D2
        /// </summary>
        public override int Length { get { return 60; } }
        /// <summary>
        /// Cookie is CC 03 for D2 packets
        /// </summary>
        public override byte[] CookieBytes { get { return _cookie; } }

        protected override int GetTotalPacketSize(IParserResult<IObtarelPacketHeader> headerResult)
        {
            var dataOffset = headerResult.NextOffset;
            var header = headerResult.Value;
            var numberOfFrames = header.NumberOfFrames;
            if (Options.PacketIsAlways60FramesLong)
                numberOfFrames = 60;

            // For example, 8 phasors give 6 + 32 = 38 bytes, plus 4 for the scaling word, so 42
            // bytes per frame.
            var phasorSize = 6 + header.NumberOfPhasors * 4; //last part id+(i*2bytes),status,tripstate
            phasorSize += 4; //scaling word
            return 2 //cookie
                   + dataOffset //header
                   + 16 //the closing tag
                   + numberOfFrames * phasorSize //body
                   + 2; //post-crc
        }

        protected override int ParseExtendedData(IIndexable<byte> source, int idx, IPhasorSetup phasorSetup, RawFrame frame)
        {
            idx = base.ParseExtendedData(source, idx, phasorSetup, frame);

            // Nibbles are read from the top down: bits 31–28 scale vector 0, bits 27–24 vector 1,
            // and so on. For example, 0x30000000 divides vector 0 by 8 and leaves the others at
            // factor 1.
            var factors = Endian.ToUInt32(source, idx);

            // Without neutrals the phasors sit at indices 0–2 and 3–5, so the nibbles at shifts 16
            // and 0 are not applied. The frame must already hold vectors at every index used.
            if (!phasorSetup.NeutralsIncluded)
            {
                ShiftVoltageVector(frame, 0, factors >> 28);
                ShiftVoltageVector(frame, 1, factors >> 24);
                ShiftVoltageVector(frame, 2, factors >> 20);
                if (phasorSetup.CurrentsIncluded)
                {
                    ShiftCurrentVector(frame, 3, factors >> 12);
                    ShiftCurrentVector(frame, 4, factors >> 8);
                    ShiftCurrentVector(frame, 5, factors >> 4);
                }
            }
            else
            {
                ShiftVoltageVector(frame, 0, factors >> 28);
                ShiftVoltageVector(frame, 1, factors >> 24);
                ShiftVoltageVector(frame, 2, factors >> 20);
                ShiftVoltageVector(frame, 3, factors >> 16);
                if (phasorSetup.CurrentsIncluded)
                {
                    ShiftCurrentVector(frame, 4, factors >> 12);
                    ShiftCurrentVector(frame, 5, factors >> 8);
                    ShiftCurrentVector(frame, 6, factors >> 4);
                    ShiftCurrentVector(frame, 7, factors >> 0);
                }
            }

            // Four bytes are always consumed, whatever the phasor count, so the next field starts
            // after the scaling word.
            idx += 4;

            return idx;
        }

        /// <summary>
        /// Entry i holds 1 / 2^i: entry 0 is 1, entry 3 is 0.125 and entry 15 is 1/32768. Masking
        /// with 0xF keeps every lookup within the 16 entries.
        /// </summary>
        private static float[] GenerateFactorsI()
        {
            var factor = new float[16];
            for (var i = 0; i <= 15; i++)
            {
                factor[i] = (float)1 / (1 << i);
            }
            return factor;
        }
        private static float[] GenerateFactorsU()
        {
            var factor = new float[16];
            for (var i = 0; i <= 15; i++)
            {
                factor[i] = (float)1 / (1 << i);
            }
            return factor;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ShiftCurrentVector(RawFrame frame, int idx, long shifts)
        {
            // Replaces the vector with its product by the table factor. For example, a nibble of 2
            // quarters the vector.
            frame.Vectors[idx] = frame.Vectors[idx] * IShiftFactors[shifts & 0xF];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ShiftVoltageVector(RawFrame frame, int idx, long shifts)
        {
            frame.Vectors[idx] = frame.Vectors[idx] * UShiftFactors[shifts & 0xF];
        }
    }
}
