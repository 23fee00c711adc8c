/*
 * Decodes an eight-byte setup block into a phasor setup. The first four bytes give the voltage
 * scaling and the next four the current scaling, and the last byte also carries clamp and range
 * flags. The header's phasor count decides which quantities are present, and the clamp type then
 * selects an optional fixed phase correction.
 */
using System;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using Obtarel.Collections;

namespace Obtarel.Pmu.Parsing
{
    [CLSCompliant(false)]
    public class ObtarelPacketPhasorSetupV2Parser : IParser<IPhasorSetup>
    {
        private readonly IObtarelPacketHeader _header;

        public ObtarelPacketPhasorSetupV2Parser(IObtarelPacketHeader header)
        {
            _header = header;
        }

        /// <summary>
        /// Two four-byte scaling blocks; also the byte count reported as consumed.
        /// </summary>
        protected int Length
        {
            get
            {
                return 4 + 4;
            }
        }

        public IParserResult<IPhasorSetup> Parse(IIndexable<byte> source)
        {
            // Checked before any indexing, so GetScaling and source[7] always stay within the
            // length checked here.
            if (source.Length < Length)
            {
                return ParserResult<IPhasorSetup>.NotEnoughData;
            }

            var numberOfPhasors = _header.NumberOfPhasors;
            var vScaling = GetScaling(source, 0);
            var cScaling = GetScaling(source, 4);
            // Exactly four phasors means no currents and exactly six means no neutrals; any other
            // count, such as 7, marks both present.
            var isCurrentIncluded = !(numberOfPhasors == 4);
            var isNeutralIncluded = !(numberOfPhasors == 6);

            // Byte 7 is the last byte of the current block: bit 0 selects Circuit47V and bit 7
            // selects High, so 0x81 yields Circuit47V with High. Without currents the byte is
            // ignored and NoClamp with Low is used.
            var clampType = isCurrentIncluded ? GetClampType(source[7]) : ClampType.NoClamp;
            var currentRange = isCurrentIncluded ? GetCurrentRange(source[7]) : CurrentRange.Low;
            var result = new PhasorSetup
            {
                DeviceType = _header.DeviceType,
                VoltagesIncluded = true,
                CurrentsIncluded = isCurrentIncluded,
                NeutralsIncluded = isNeutralIncluded,
                VoltageSetup =
                {
                    ConversionFactor = vScaling,
                    CoordinateFormat = CoordinateFormat.Polar,
                    PhaseNumber = (byte) 0,
                    QuantityType = QuantityType.Voltage
                },
                CurrentSetup =
                {
                    ConversionFactor = cScaling,
                    CoordinateFormat = CoordinateFormat.Polar,
                    PhaseNumber = (byte) 0,
                    QuantityType = QuantityType.Current,
                    ClampType = clampType,
                    CurrentRange = currentRange,
                    RawPhaseCorrection = GetFixedPhaseCorrectionForClamp(clampType)
                }
            };
            return new ParserResult<IPhasorSetup>(result, Length);
        }

        /// <summary>
        /// Virtual, so a subclass can supply other corrections; here only Circuit47V gets a value,
        /// and every other clamp gets null.
        /// </summary>
        protected virtual double? GetFixedPhaseCorrectionForClamp(ClampType clampType)
        {
            MagicConstants.Hardkodirano("OMAN");
            return clampType == ClampType.Circuit47V
                ? -0.07853981633974483
                : (double?) null;
        }

        private CurrentRange GetCurrentRange(byte p)
        {
            return (p & 0x80) == (byte) 0x80
                ? CurrentRange.High
                : CurrentRange.Low;
        }

        private ClampType GetClampType(byte p)
        {
            return (p & 1) == 1
                ? ClampType.Circuit47V
                : ClampType.NoClamp;
        }

        /// <summary>
        /// Reads a little-endian 16-bit mantissa at idx and a signed power-of-ten exponent at
        /// idx+2, then divides by 100; mantissa 500 with exponent byte 0xFF (−1) gives 500×0.1/100
        /// = 0.5. Byte idx+3 is not read here.
        /// </summary>
        private double GetScaling(IIndexable<byte> source, int idx)
        {
            var mantissa = LittleEndian.ToUInt16(source, idx);
            var exponent = (sbyte) source[idx + 2];
            return (mantissa*Math.Pow(10, exponent))/100;
        }
    }
}
