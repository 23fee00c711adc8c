using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Parsing.ObtarelPacketStructs
{
    /// <summary>
    /// The header of a data packet, as read by the header parsers.
    /// </summary>
    [System.CLSCompliant(false)]
    public interface IObtarelPacketHeader
    {
        PmuProperties DeviceType { get; }
        ushort DeviceId { get; }
        Timestamp Timestamp { get; }
        GpsStatus GpsStatus { get; }
        int NumberOfPhasors { get; }
        int NumberOfFrames { get; }
        int GridFrequency { get; }
        bool IsFrameSystem { get; }
        bool IsFrameFromSDCard { get; }
        bool IsFrameFromFlash { get; }
        bool ShouldDivideVoltageRangeWith10 { get; }
        ushort NumberOfWaveformSamples { get; }
    }
}
