/*
 * Names the integer codes for a device: capability bits, connection mode, modem roles, processing
 * flags, a packed long packet status, and system event types and reasons. An alias is the same
 * number as the member it names, so acting on any name of a value acts on all of them.
 * Enum.HasFlag on a multi-bit or zero member does not behave like a single-bit test.
 */
using System;
using log4net;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Pmu, Modem, C37_PMU_R1 and ObtarelPmu are all 0x0001. PMU, PmuIv, Rack, ObtarelR2 and
    /// TcpMediumHardwarePresent are all 0x0008. A device flagged with one of these names therefore
    /// reads as every name of that bit.
    /// </summary>
    [Flags]
    public enum PmuProperties
    {
        None = 0,

        ObtarelPMU_Portable_or_RackV1 = 0x0001,
        Transmits_over_C37118 = 0x0004,
        ObtarelRackPMU_R2 = 0x0008,
        C37_OBTAREL_PMU = 0x0010,
        C37_ABB_RES_521 = 0x0020,
        C37_SEL_421 = 0x0040,
        C37_FLEXITRAN_PMU = 0x0080,
        C37_FLEXITRAN_PDC = 0x0100,

        TransmitsOverObtarelLink = 0x200,

        /// <summary>
        /// The value is 0x0201, so HasFlag(ObtarelPMUWithObtarelLink) is true only when both 0x0001
        /// and 0x0200 are set.
        /// </summary>
        ObtarelPMUWithObtarelLink = ObtarelPMU_Portable_or_RackV1 | TransmitsOverObtarelLink,

        /// <summary>
        /// Mask for extracting the information regarding the flag for the C37 device subtype
        /// </summary>
        C37DeviceTypeMask = C37_OBTAREL_PMU | C37_ABB_RES_521 | C37_SEL_421 | C37_FLEXITRAN_PMU | C37_FLEXITRAN_PDC,
        /// <summary>
        /// Equals 0x0009, the same value as ObtarelPmuR2 and IsPmuR2. props &amp;
        /// OBTARELPmuSubtypeMask gives 0, 0x1, 0x8 or 0x9, in the way that C37DeviceTypeMask
        /// (0x01F0) does for the five C37 bits. HasFlag with any of these three two-bit names fails
        /// for a device that has 0x0008 alone.
        /// </summary>
        OBTARELPmuSubtypeMask = ObtarelPMU_Portable_or_RackV1 | ObtarelRackPMU_R2,

        C37_PMU_R1 = ObtarelPMU_Portable_or_RackV1,
        PmuIv = ObtarelRackPMU_R2,
        PMU = ObtarelRackPMU_R2,
        ObtarelLink = TransmitsOverObtarelLink,
        Pmu = ObtarelPMU_Portable_or_RackV1,
        Modem = ObtarelPMU_Portable_or_RackV1,
        StarLINK = TransmitsOverObtarelLink,
        NonTcpMediumHardwarePresent = TransmitsOverObtarelLink,
        TcpMediumHardwarePresent = ObtarelRackPMU_R2,
        Rack = ObtarelRackPMU_R2,
        /// <summary>
        /// PmuM and each later member given a literal takes its own bit, from 0x2000 up to
        /// 0x4000000. The other names in this stretch reuse 0x0001, 0x0004, 0x0008, 0x0009, 0x0200
        /// or 0.
        /// </summary>
        PmuM = 0x2000,
        Acs37 = 0x10000,
        Profiled9062012 = 0x20000,
        C37_HasPhaseSideNeutralVoltage = 0x40000,
        ObtarelPmu = ObtarelPMU_Portable_or_RackV1,
        ObtarelR2 = ObtarelRackPMU_R2,
        IdentificationNewFamily = ObtarelRackPMU_R2,
        ObtarelPmuR2 = ObtarelPMU_Portable_or_RackV1 | ObtarelRackPMU_R2,
        IsPmuR2 = ObtarelPmuR2,
        ObtarelLinkPmu = TransmitsOverObtarelLink,
        IsObtarelLink = TransmitsOverObtarelLink,
        ProtocolC37118 = Transmits_over_C37118,
        /// <summary>
        /// Equals 0, like None. Enum.HasFlag with a zero argument returns true for every value, so
        /// check for no type with equality.
        /// </summary>
        NoType = None,
        Miomir = 0x80000,
        HasGpsModel = 0x100000,
        HasLTE = 0x200000,
        HasWiFi = 0x400000,
        HasMetsens = 0x800000,
        IsTelemetry = 0x1000000,
        IsPowerTech = 0x2000000,
        MoControlModem = 0x4000000,
    }

    /// <summary>
    /// One connection state at a time, not a flag set. Aliases compare equal: C37, Running and
    /// C37118 are 5, and TCP, Wlan and Online_Sterpmu_R2 are 4.
    /// </summary>
    public enum PmuMode
    {
        Disconnected = 0,
        Connecting = 1,
        ModemATCommands = 2,
        ObtarelPacket = 3,
        ObtarelPacket_R2 = 4,
        C37118 = 5,
        FlashUpload = 6,
        DuplicatePmuConnected = 7,
        PmuIdChangedDuringSession = 8,
        InvalidPmuIdDetected = 9,
        UserDisconnected = 10,
        UploadFlash = FlashUpload,
        StopOrUpload = FlashUpload,
        C37 = C37118,
        Offline = Disconnected,
        NoDevice = ModemATCommands,
        TCP = ObtarelPacket_R2,
        Wlan = ObtarelPacket_R2,
        Running = C37118,
        Online_Sterpmu = ObtarelPacket,
        Online_Sterpmu_R2 = ObtarelPacket_R2,
        NormalMode = ObtarelPacket,
        FlashUploading = FlashUpload,
        Offline_Disconnected = Disconnected,
        Offline_UserDisconnected = UserDisconnected,
        DisconnectedManual = UserDisconnected,
        Offline_PmuIdChanged = PmuIdChangedDuringSession,
        Offline_InvalidPmuId = InvalidPmuIdDetected,
        Offline_WaitingForRemoval = DuplicatePmuConnected,
        /// <summary>
        /// -1 lies outside the 0 to 13 range of the named states, so INVALID, Invalid and NotSet
        /// never equal Disconnected or its aliases.
        /// </summary>
        INVALID = -1,
        Invalid = INVALID,
        NotSet = INVALID,
        ConnectedToObtarelLink = 11,
        ConfigurationMode = 12,
        SetupMode = ConfigurationMode,
        Test = 13,
    }

    /// <summary>
    /// Modem role bits: IsOutdoorModem and ModemR1 are 1, like ObtarelLink; IsIndoorModem,
    /// XMCDevice and ModemR2 are 2, like ObtarelPmuRP.
    /// </summary>
    [Flags]
    public enum ModemFunctions
    {
        None = 0,
        ObtarelLink = 1,
        ObtarelPmuRP = 2,
        IsOutdoorModem = ObtarelLink,
        IsIndoorModem = ObtarelPmuRP,
        XMCDevice = ObtarelPmuRP,
        ModemR1 = ObtarelLink,
        ModemR2 = ObtarelPmuRP,
        /// <summary>
        /// On a 32-bit int, 1 &lt;&lt; 31 is the sign bit, -2147483648, so a value carrying INVALID
        /// is negative while its low role bits stay readable.
        /// </summary>
        INVALID = 1 << 31,
    }

    public enum ModeCacheBlockOptions
    {
        None = 0,
        ProtobufDict = 1,
    }

    [Flags]
    public enum ProcessingFlags
    {
        None = 0,
        TimestampUnreliable = 1,
        TimeGapInFramesDetected = 2,

        TimeMismatch = TimestampUnreliable,
        GpsError = TimeMismatch,
        IgnoredDataPoint = 8,
        OutOfOrder = 16,
    }

    /// <summary>
    /// Packed 64-bit status. Bits are grouped by nibble: receive timing, duplicates, frame errors,
    /// clamp/first packet, system events, origin, and more system events; bits 32 and up hold the
    /// device status that the data frame parsers read.
    /// </summary>
    [Flags]
    public enum PacketStatus : long
    {
        None = 0,

        ReceivedOnTime = 0x0001,
        ReceivedLater = 0x0002,
        TooOld = 0x0008,
        /// <summary>
        /// 0x000F covers ReceivedOnTime, ReceivedLater, InitialDownload and TooOld.
        /// </summary>
        MapStatusFlags = 0x000F,

        DuplicateWithLowerResolution = 0x0010,
        DuplicateWithHigherResolution = 0x0020,
        /// <summary>
        /// Equals 0x0030, both duplicate bits. HasFlag(ReceivedMoreThanOnce) needs both bits, while
        /// (status &amp; ReceivedMoreThanOnce) != 0 catches either one. InternalMultipleReceiving
        /// and SdMultipleReceiving have this value too.
        /// </summary>
        ReceivedMoreThanOnce = 0x0030,

        FrameMessageCounterInvalid = 0x0100,
        FrameCrcError = 0x0200,
        FrameMessageCounterOld = 0x0400,
        FramePmuIdMismatch = 0x0800,
        FrameDataFlashError = 0x1000,
        FrameSdCardError = 0x2000,
        /// <summary>
        /// 0x3F00 covers the six frame error bits from 0x0100 to 0x2000, and FrameInvalidMask adds
        /// TooOld (0x0008). For a status of TooOld alone, the first mask gives 0 and the second
        /// gives 0x0008.
        /// </summary>
        FrameInvalidReasonMask = 0x3F00,
        FrameInvalidMask = 0x3F08,

        ClampCompensationApplied = 0x4000,
        DeviceConnectedFirstPacket = 0x8000,

        SysFrameDevicePoweredOn = 0x10000,
        SysFrameDevicePoweredOffManually = 0x20000,
        SysFrameDevicePoweredOffLowBattery = 0x40000,
        SysFrameDevicePoweredOffFirmwareUpd = 0x80000,
        /// <summary>
        /// 0x7E0F0000 holds the four power bits 0x10000 to 0x80000 and the six system frame bits
        /// 0x2000000 to 0x40000000. It leaves out the origin bits and MustDiscardCompletely.
        /// </summary>
        SysFramesMask = 0x7E0F0000,

        FrameReceivedFromSdCard = 0x100000,
        FrameReceivedFromFlash = 0x200000,
        FrameReceivedFromLocalFile = 0x400000,
        FrameReceivedFromC37118Source = 0x800000,
        MustDiscardCompletely = 0x1000000,

        SysFrameFrequencyChanged = 0x2000000,
        SysFrameFlashDump = 0x4000000,
        SysFrameManualSystemReinit = 0x8000000,
        SysFrameManualFlashReinit = 0x10000000,
        SysFrameSystemSettingsError = 0x20000000,
        SysFramePmuCalibrationError = 0x40000000,

        /// <summary>
        /// The enum is long, so these members are written as 1L &lt;&lt; n. An int 1 &lt;&lt; 32
        /// shifts by 32 mod 32 and yields 1, the value of ReceivedOnTime.
        /// </summary>
        InfrastructureError = 1L << 32,
        IsLocal = 1L << 33,
        PowerSupplyWarning = 1L << 34,
        ConfigChangeFlag = 1L << 35,
        HardwareError = 1L << 36,
        WaveformModified = 1L << 37,
        HighSpeedPlayback = 1L << 38,
        MemoryRegisterUsesHighBank = 1L << 39,
        IsFrozen = 1L << 40,
        IsReset = 1L << 41,
        WaveformSoftwareTrigger = 1L << 42,
        WaveformHardwareTrigger = 1L << 43,

        ResolutionIncreased = DuplicateWithHigherResolution,
        Repeated = DuplicateWithLowerResolution,
        InitialDownload = 0x0004,
        Invalid = 0x0040,
        Incomplete = 0x0080,
        /// <summary>
        /// These six names reuse the frame error bits, so a status with CurrentOutOfRange also
        /// reads as FrameCrcError and falls inside FrameInvalidReasonMask.
        /// </summary>
        SchmittWaveError = FrameMessageCounterInvalid,
        CurrentOutOfRange = FrameCrcError,
        NegativeTimeDrift = FrameMessageCounterOld,
        IncompatibleFrequency = FramePmuIdMismatch,
        PositiveTimeDrift = FrameDataFlashError,
        TemperaturePdcThresholdExceeded = FrameSdCardError,
        /// <summary>
        /// INVALID_DATA is 0x0040, like Invalid, whereas InvalidData below is MustDiscardCompletely
        /// (0x1000000); the two names differ only by case and underscore.
        /// </summary>
        INVALID_DATA = Invalid,
        DataOnSd = FrameReceivedFromSdCard,
        DataOnDisk = FrameReceivedFromLocalFile,
        Valid = ReceivedOnTime,
        Requested = ReceivedLater,
        ReceivingErrorsMask = FrameInvalidReasonMask,
        SystemFrameMask = SysFramesMask,
        DevicePowerOn = SysFrameDevicePoweredOn,
        DevicePowerOffByUser = SysFrameDevicePoweredOffManually,
        DevicePowerOffByLowBattery = SysFrameDevicePoweredOffLowBattery,
        DevicePowerOffByUpdate = SysFrameDevicePoweredOffFirmwareUpd,
        InternalMemory = FrameReceivedFromFlash,
        MicroSdCard = FrameReceivedFromSdCard,
        InternalMultipleReceiving = ReceivedMoreThanOnce,
        SdMultipleReceiving = ReceivedMoreThanOnce,
        ProccessedSuccessfully = None,
        StatusCoreMask = MapStatusFlags,
        NewItem = ReceivedOnTime,
        NewPacket = ReceivedOnTime,
        EvfSynced = ReceivedOnTime,
        StaValue = ReceivedOnTime,
        Old = ReceivedLater,
        Inverted = ReceivedLater,
        MissingItemNowReceived = ReceivedLater,
        Prehistoric = TooOld,
        ErrorTooOldPacket = TooOld,
        ErrorFlag = TooOld,
        Unavailable = TooOld,
        Missing = None,
        Received = ReceivedOnTime | ReceivedLater,
        Discarded = MustDiscardCompletely,
        InvalidData = MustDiscardCompletely,
        LostMeasurements = Incomplete,
        MessageCounterReset = DeviceConnectedFirstPacket,
        SourceSDCard = FrameReceivedFromSdCard,
        ReceivedFromSpecificSd = FrameReceivedFromSdCard,
        SourceStorage = FrameReceivedFromFlash,
        OverrideFlag = DuplicateWithHigherResolution,
        DuplicateFlag = DuplicateWithLowerResolution,
        HasCfgChangedFlag = ConfigChangeFlag,
        PmuHwError = HardwareError,
        PmuErrorFlag = HardwareError,
        NoWriteAccess = FrameDataFlashError,
        /// <summary>
        /// PmuSwError through UnsynchronizedFlag take bits 44 to 48. HasCfgChangedPendingFlag (bit
        /// 47) is a separate bit from HasCfgChangedFlag (bit 35). No member reaches bit 63, the
        /// sign bit.
        /// </summary>
        PmuSwError = 1L << 44,
        NoMeasurements = 1L << 45,
        SwAdcSynch = 1L << 46,
        HasCfgChangedPendingFlag = 1L << 47,
        UnsynchronizedFlag = 1L << 48,
    }

    public enum SystemEventType
    {
        None = 0,
        AppStarted = 1,
        AppStopped = 2,
        DeviceConnected = 3,
        DeviceDisconnected = 4,
        DeviceFirwmareChanged = 5,
        DeviceSerial = 6,
    }

    public enum SystemEventReason
    {
        None = 0,
        UserClose = 1,
        AppVersionChanged = 2,
        WatchdogTimeout = 3,
        SocketDisconnected = 4,
        AtCommandsDetected = 5,
    }
}
