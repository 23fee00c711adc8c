using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// One frame of a measurement packet: the phasor columns of Measurement at the packet time plus
    /// TicksOffset, with the frame's native and extended flags. Stored with its parent packet.
    /// </summary>
    public class PhasorMeasurement : Measurement
    {
        protected PhasorMeasurement()
        {
        }

        public PhasorMeasurement(long baseTicks, int ticksOffset, IEnumerable<VectorValue> vectors, IEnumerable<ScalarValue> scalars,
            IEnumerable<DigitalChannel64x> digitals, int nativeFlags, long extendedFlags0)
        {
            ReportedTicks = baseTicks + ticksOffset;
            TicksOffset = ticksOffset;
            NativeFlags = nativeFlags;
            ExtendedFlags0 = extendedFlags0;
            SetValues(vectors, scalars, digitals);
        }

        public virtual int TicksOffset { get; protected set; }
        public virtual int NativeFlags { get; protected set; }
        public virtual MeasurementPacket ParentPacket { get; set; }

        /// <summary>
        /// Position of the frame within its packet; frames of one packet are told apart by it.
        /// </summary>
        public virtual int CounterId => TicksOffset;
    }
}
