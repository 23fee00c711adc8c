/*
 * Bit flags for exporting frames. Several names alias IncludeInvalidGps or ApplyCompensation, and
 * WithGpsPmuTime combines the two time bits 0x08 and 0x10.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    [Flags]
    public enum FrameExportOptions
    {
        None = 0,
        IncludeInvalidGps = 0x01,
        ApplyCompensation = 0x02,
        AllowSetupCaching = 0x04,

        AllowInvalidGps = IncludeInvalidGps,
        AmplitudeCompensationsAndFrequencyMultipliers = ApplyCompensation,
        DeltaPhiCompOnly = ApplyCompensation,
        IncludeNonGpsPackets = IncludeInvalidGps,
        // Which times a read frame carries.
        WithPmuTime = 0x08,
        WithGpsTime = 0x10,
        WithGpsPmuTime = WithPmuTime | WithGpsTime,
    }
}
