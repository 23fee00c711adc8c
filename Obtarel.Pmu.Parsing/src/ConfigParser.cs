/*
 * Turns a native configuration struct into a config frame. The low 24 bits of the timebase word
 * become TimeBase. Each of eight phasor unit words becomes a polar quantity configuration with a
 * conversion factor, a phase number and a voltage-or-current type. The configurations are appended
 * in index order, so later consumers can match them to vector positions.
 */
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.Native;

namespace Obtarel.Pmu.Parsing
{
    internal class ConfigParser : StructParserBase<IConfigFrame, NativeConfigFrame>
    {
        readonly ParserOptions _options;


        public ConfigParser(ParserOptions options)
            : base(options.Endian)
        {
            _options = options;
        }

        public override IConfigFrame Parse(NativeConfigFrame nativeStruct)
        {
            var configFrame = new ConfigFrame
            {
                TimeBase = UInt24.FromLowBits(nativeStruct.timebase)
            };

            
            var phasorUnits = nativeStruct.GetPhaseUnits();
            for (var i = 0; i < 8; i++)
            {
                var currentUnit = phasorUnits[i];
                // ConversionFactor is the low 24 bits divided by one million, so low bits of
                // 1000000 give 1.0 and 500000 give 0.5. Bit 31 set marks a current channel; clear
                // marks a voltage channel.
                var phasorConfig = new QuantityConfiguration
                {
                    ConversionFactor = (double)UInt24.FromLowBits(currentUnit) / 1e6,
                    CoordinateFormat = CoordinateFormat.Polar,
                    PhaseNumber = GetPhaseNo(i),
                    QuantityType = currentUnit.AreBitsSet(Bits.Bit31)
                        ? QuantityType.I
                        : QuantityType.U
                };
                configFrame.PhasorsConfig.Add(phasorConfig);
            }

            return configFrame;
        }

        /// <summary>
        /// Maps phasor indices in groups of four to phases 1, 2, 3 and 0, so indices 0–3 and 4–7
        /// both give 1, 2, 3, 0. For example, index 7 becomes 7 % 4 = 3, which returns 0.
        /// </summary>
        private byte GetPhaseNo(int phasorNo)
        {
            phasorNo %= 4;

            if (phasorNo == 3)
                return 0;

            return (byte) (phasorNo + 1);
        }

        //nativeStruct.timebase: first three bytes represent the time base for the fractional second, fourth byte gives the exact coding of the time quality of the measurement
    }
}
