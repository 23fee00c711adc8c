/*
 * Converts raw waveform counts to measured values with a per-instance factor equal to the gain
 * divided by a fixed constant. Any quantity other than Voltage uses the current constant.
 */
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
    public class WfCountsConverter
    {
        private readonly decimal _factor;
        public WfCountsConverter(ushort gain, QuantityType quantity)
        {
            decimal value = gain;

            if (quantity == QuantityType.Voltage) value /= 0x640000;  // Volts
            else value /= 0x50000;                                   // Amps

            _factor = value;
        }

        public float? GetMeasuredValue(short rawInput)
        {
            // A voltage gain of 0x6400 gives a factor of 1/256, so raw 1024 becomes 4.0. The
            // result always has a value.
            return (float)(rawInput * _factor);
        }
    }
}
