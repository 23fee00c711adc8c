using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Parsing
{
    /// <summary>
    /// Per-device options that the frame header and data frame parsers read.
    /// </summary>
    [System.CLSCompliant(false)]
    public interface IParserHeaderOptions
    {
        bool GpsStatusesAreFlags { get; }

        bool PacketIsAlways60FramesLong { get; }

        bool DeviceReportsTemperature { get; }

        bool DeviceSupportsWaveforms { get; }

        PmuProperties? DeviceTypeOverride { get; }
    }
}
