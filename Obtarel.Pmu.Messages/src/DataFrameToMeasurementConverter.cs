/*
 * Turns raw data frames into phasor measurements by pairing each frame's tick offset, values and
 * flags with one base tick count fixed at construction.
 */
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public struct DataFrameToMeasurementConverter
    {
        /// <summary>
        /// Shared by every frame converted through this instance; MeasurementPacketCreator passes
        /// the packet timestamp's reported ticks.
        /// </summary>
        private readonly long _baseTicks;

        public DataFrameToMeasurementConverter(long parentPacketTicks)
        {
            _baseTicks = parentPacketTicks;
        }

        public PhasorMeasurement Convert(IRawFrame frame)
        {
            return new PhasorMeasurement(
                _baseTicks,
                frame.TicksOffset,
                frame.Vectors,
                frame.Scalars,
                frame.Digitals,
                frame.NativeFlags,
                frame.ExtendedFlags0);
        }
    }
}
