/*
 * A settable implementation of IObtarelPacketHeader. Each interface property is backed by an
 * auto-property, so code building a header can fill it field by field and pass it on as the
 * read-only interface.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Parsing.ObtarelPacketStructs
{
    [System.CLSCompliant(false)]
    public class ObtarelPacketHeader : IObtarelPacketHeader
    {
        public PmuProperties DeviceType { get; set; }
        public ushort DeviceId { get; set; }
        public Timestamp Timestamp { get; set; }
        public GpsStatus GpsStatus { get; set; }
        public int NumberOfPhasors { get; set; }
        public int NumberOfFrames { get; set; }
        public int GridFrequency { get; set; }
        public bool IsFrameSystem { get; set; }
        public bool IsFrameFromSDCard { get; set; }
        public bool IsFrameFromFlash { get; set; }
        public bool ShouldDivideVoltageRangeWith10 { get; set; }
        public ushort NumberOfWaveformSamples { get; set; }
    }
}
