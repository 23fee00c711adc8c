/*
 * Names the integer codes for local trigger types, native analysis rules, notifications, trigger
 * sources and switch states. An alias is the same number as the member it names, so any spelling
 * of a value sets, tests and compares the same way.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    [Flags]
    public enum LocalTriggerType
    {
        None = 0,
        VoltageOffsetFromNominal = 1,
        VoltageOffsetFromLP = 2,
        FrequencyOffsetFromNominal = 4,
        FrequencyOffsetFromLP = 8,
        VoltageNegSymOffsetFromNominal = 16,
        VoltageNegSymOffsetFromLP = 32,
        EventInFirstWindow = 128,
        // The ten trigger types of the device's table come first, in the table's wire order.
        VoltageMean = VoltageOffsetFromNominal,
        /// <summary>
        /// CurrentMean and the later members given literals take single bits from 256 to 65536; the
        /// remaining names reuse lower bits, for example NegativeSequenceVoltageMean is 16.
        /// </summary>
        CurrentMean = 256,
        FrequencyInstant = FrequencyOffsetFromNominal,
        ActivePowerMean = 512,
        ReactivePowerMean = 1024,
        ApparentPowerMean = 2048,
        HarmPhaseATHD = 4096,
        InstantRateOfChangeOfFrequency = 8192,
        PositiveSequenceVoltageMean = 16384,
        NegativeSequenceVoltageMean = VoltageNegSymOffsetFromNominal,
        FreqThreshold = FrequencyOffsetFromNominal,
        VmagThreshold = VoltageOffsetFromNominal,
        /// <summary>
        /// DfLowTreshold and Dynamic are both 8192, the value of InstantRateOfChangeOfFrequency, so
        /// a mask holding any one of the three reads as all three.
        /// </summary>
        DfLowTreshold = InstantRateOfChangeOfFrequency,
        Dynamic = InstantRateOfChangeOfFrequency,
        Timer = 32768,
        ExternalTrigger = 65536,
        /// <summary>
        /// Takes 64, the bit between VoltageNegSymOffsetFromLP (32) and EventInFirstWindow (128).
        /// </summary>
        Unknown = 64,
    }

    /// <summary>
    /// Not flags: rule kinds are numbered in tens by group (10s voltage magnitude, 20s current, 30s
    /// line angle, 40s the rest), and None equals NotNative (0).
    /// </summary>
    public enum NativeAnalysisRuleType
    {
        NotNative = 0,
        FrameLatency = 1,
        GpsStatus = 2,
        SkippedFrame = 3,

        VoltageMagnLoLo = 10,
        VoltageMagnLo = 11,
        VoltageMagnHi = 12,
        VoltageMagnHiHi = 13,

        CurrentMagnHi = 20,
        CurrentMagnHiHi = 21,

        LineAngleDiff1 = 30,
        LineAngleDiff2 = 31,
        LineAngleDiff3 = 32,
        LineAngleDiff4 = 33,
        None = NotNative,
        VoltagePhAngle = 40,
        CurrentAbs = 41,
        CurrentPhAngle = 42,
        FrequencyAbs = 43,
        RocofAbs = 44,
        FlickerAbs = 45,
        FlickerPt = 46,
        PtAbs = 47,
        PtPhAngle = 48,
    }

    [Flags]
    public enum NotificationType
    {
        None = 0,
        Charger = 1,
        LinkOfflineTooLong = 2,
        GpsInvalid = 4,
        EventTriggered = 8,
        GSM = 16,
        /// <summary>
        /// NONE repeats None (0), and Offline is LinkOfflineTooLong (2).
        /// </summary>
        NONE = None,
        Offline = LinkOfflineTooLong,
        FramesPerSecond = 32,
        ExportOnly = 64,
    }

    [Flags]
    public enum TriggerSource
    {
        None = 0,
        ManualTrigger = 1,
        OnlineAnalysis = 2,
        OfflineAnalysis = 4,
        DetectedMultipleTimes = 8,
        FastC37118Detection = 16,
        // An event joined with one found before.
        Merged = 32,
    }

    public enum SwitchState
    {
        Unchanged = 0,
        Open = 1,
        Closed = 2,
        /// <summary>
        /// Undefined is Unchanged (0); Off and Opened are Open (1), and On is Closed (2).
        /// </summary>
        Undefined = Unchanged,
        Off = Open,
        On = Closed,
        Opened = Open,
    }
}
