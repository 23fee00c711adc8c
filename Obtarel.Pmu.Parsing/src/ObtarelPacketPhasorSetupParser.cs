/*
 * Builds a phasor setup from the packet header alone, without reading any payload bytes: voltages
 * and neutrals are marked present, currents absent, and the voltage conversion factor comes from a
 * header flag.
 */
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using Obtarel.Collections;

namespace Obtarel.Pmu.Parsing
{
    internal class ObtarelPacketPhasorSetupParser : IParser<IPhasorSetup>
    {
        private readonly IObtarelPacketHeader _header;
        public ObtarelPacketPhasorSetupParser(IObtarelPacketHeader header)
        {
            _header = header;
        }
        public IParserResult<IPhasorSetup> Parse(IIndexable<byte> source)
        {
            // The header flag alone picks the voltage factor: 0.1 by default, 0.01 when the flag
            // is set.
            var conversionFactor = 0.1;
            if (_header.ShouldDivideVoltageRangeWith10)
            {
                conversionFactor = 0.01;
            }
            var result = new PhasorSetup
                {
                    DeviceType = _header.DeviceType,
                    VoltagesIncluded = true,
                    CurrentsIncluded = false,
                    NeutralsIncluded = true,
                    VoltageSetup =
                        {
                            ConversionFactor = conversionFactor,
                            CoordinateFormat = CoordinateFormat.Polar,
                            PhaseNumber = (byte) 0,
                            QuantityType = QuantityType.Voltage
                                          }
                };
            // Zero bytes are reported as consumed, since source is never indexed.
            return ParserResult<IPhasorSetup>.Success(result, 0);
        }
    }
}
