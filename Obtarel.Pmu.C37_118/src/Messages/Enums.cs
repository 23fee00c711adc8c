namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// An enumeration describing the data frame time-quality.
    /// Determines how close to Universal Time the PMU is.
    /// Stored in 3 bits of Time Quality flags.
    /// </summary>
    public enum DataFrameCellTimeQuality
    {
        NotSupported = 0,
        /// <summary>
        /// Less or equal to 100 ns.
        /// </summary>
        ClockWithin100ns = 1,
        /// <summary>
        /// Less or equal to 1 µs.
        /// </summary>
        ClockWithin1us = 2,
        /// <summary>
        /// Less or equal to 10 µs.
        /// </summary>
        ClockWithin10us = 3,
        /// <summary>
        /// Less or equal to 100 µs.
        /// </summary>
        ClockWithin100us = 4,
        /// <summary>
        /// Less or equal to 1000 µs.
        /// </summary>
        ClockWithin1ms = 5,
        /// <summary>
        /// Less or equal to 10000 µs.
        /// </summary>
        ClockWithin10ms = 6,
        ClockOver10msOrUnknown = 7,

        // Names that callers use
        LeapSecondInfoOk = NotSupported,
        NoLeapSecondInfoFromTimeSource = ClockOver10msOrUnknown,
    };

    /// <summary>
    /// PMU status type flags.
    /// </summary>
    [System.Flags]
    public enum DataFrameGeneralStatus
    {
        None = 0,
        ConfigurationChangedLastMinuteOrOfflineMoreThanAMinute = 1 << 0,
        PmuTriggerDetected = 1 << 1,
        SortDataByArrivalInsteadOfTimestamp = 1 << 2,
        PmuSyncLoss = 1 << 3,
        PmuError = 1 << 4,
        TestModeOrDataInvalid = 1 << 5,
        DataModifiedPostProcessing = 1 << 6,

        // Names that callers use
        DataNormal = None,
        PmuConfigChanged = ConfigurationChangedLastMinuteOrOfflineMoreThanAMinute,
        TriggerReasonDigitalAlarm = PmuTriggerDetected,
        DataSortingType = SortDataByArrivalInsteadOfTimestamp,
        SortedByArrivalFlag = SortDataByArrivalInsteadOfTimestamp,
        PmuSyncErrorStatus = PmuSyncLoss,
        PmuSynchronizationError = PmuSyncLoss,
        PmuServiceError = PmuError,
        InvalidNotPhasorData = TestModeOrDataInvalid,
    };

    /// <summary>
    /// Sychronization state of PMU.
    /// </summary>
    public enum DataFrameSyncStatus
    {
        TimeSyncFullLocked = 0,
        /// <summary>
        /// Time sync unlocked for over 10 s.
        /// </summary>
        TimeSyncUnlockedOver10s = 1,
        /// <summary>
        /// Time sync unlocked for over 100 s.
        /// </summary>
        TimeSyncUnlockedOver100s = 2,
        /// <summary>
        /// Time sync unlocked for over 1000 s.
        /// </summary>
        TimeSyncUnlockedOver1000s = 3,

        // Names that callers use
        Locked = TimeSyncFullLocked,
        BadAccuracy_LessThan1ms = TimeSyncUnlockedOver10s,
        BadAccuracy_LessThan10ms = TimeSyncUnlockedOver100s,
        PmuInError = TimeSyncUnlockedOver1000s,
    };

    /// <summary>
    /// Codes describing why data was triggered.
    /// </summary>
    public enum DataFrameTriggerReason
    {
        None = 0,
        TriggerMagnitudeLow = 1,
        TriggerMagnitudeHigh = 2,
        TriggerPhaseAngleDiff = 3,
        TriggerFreqHighLow = 4,
        TriggerDFHigh = 5,
        TriggerReserved = 6,
        TriggerDigitalInput = 7,
        TriggerSpareReasonsFlag = 8,

        // Names that callers use
        NotInTrigger = None,
        Manual = None,
        MagnitudeLowTriggerFlag = TriggerMagnitudeLow,
        MagnitudeHighTriggerFlag = TriggerMagnitudeHigh,
        PhaseAngleTriggerFlag = TriggerPhaseAngleDiff,
        FrequencyTriggerFlag = TriggerFreqHighLow,
        RateOfChangeFrequencyTriggerFlag = TriggerDFHigh,
        PmuRocofTrigger = TriggerDFHigh,
        Pmu12Reserved = TriggerReserved,
        PmuCalculationTrigger = TriggerSpareReasonsFlag,
    };

    public enum CommandType
    {
        None = 0,
        UnsupportedCommand = 1,
        DisableDataFrameTransmission = 2,
        EnableDataFrameTransmission = 3,
        SendHeaderFrame = 4,
        SendConfigurationFrameType1 = 5,
        SendConfigurationFrameType2 = 6,
        SendConfigurationFrameType3 = 7,
        CommandContainsExtendedFrame = 8,

        // Names that callers use
        Nop = None,
        DisableRealTimeData = DisableDataFrameTransmission,
        EnableRealTimeData = EnableDataFrameTransmission,
        StartData = EnableDataFrameTransmission,
        SendConfigFrame1 = SendConfigurationFrameType1,
        SendConfigFrame2 = SendConfigurationFrameType2,
        SendCfgFrame1 = SendConfigurationFrameType1,
        SendCfgFrame2 = SendConfigurationFrameType2,
        SendCfgFrame3 = SendConfigurationFrameType3,
        ExtendedPacket = CommandContainsExtendedFrame,
        SendExtendedCommand = CommandContainsExtendedFrame,
    };

    public enum ConfigurationFrameType
    {
        /// <summary>
        /// Configuration frame type contains all supported phasors
        /// </summary>
        AllSupportedData = 0,
        /// <summary>
        /// Configuration frame contains only currently configured data
        /// </summary>
        CurrentlyTransmittedData = 1,
        /// <summary>
        /// More detailed version of Type 2 configuration frame
        /// </summary>
        CurrentlyTransmittedDataDetailed = 2
    };


    /// <summary>
    /// Coordinate format for <see cref="PhasorChannelInfo"/>.
    /// </summary>
    public enum CoordinateFormat
    {
        Undefined = 0,
        Rectangular = 1,
        Polar = 2
    }

    /// <summary>
    /// Represents format an individual data value is transmitted in.
    /// </summary>
    public enum ValueDataFormat
    {
        Undefined = 0,
        Int16 = 1,
        Float32 = 2,

        // Names that callers use
        Float = Float32,
    }

    /// <summary>
    /// Type of an analog channel
    /// </summary>
    public enum AnalogChannelType
    {
        Undefined = 0,
        UserDefined = 1,
        SinglePointOnWave = 2,
        Rms = 3,
        Peak = 4,

    }

    public enum ProtocolVersion
    {
        V1_2005 = 1,
        V2_2011 = 2,

        // Names that callers use
        Std = V1_2005,
        IeeeC37_118 = V2_2011,
    }

    public enum PhasorQuantityType
    {
        Unknown = 0,
        Voltage = 1,
        Current = 2
    }

    public enum ServiceClass
    {
        Undefined = 0,
        Class_M = 1,
        Class_P = 2,

        // Names that callers use
        Protection = Class_P,
    }
}
