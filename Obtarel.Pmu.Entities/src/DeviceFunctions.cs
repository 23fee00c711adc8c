/*
 * Describes a device's capabilities as bit flags in a 32-bit int, so capabilities combine with OR
 * and are tested with HasFlag or a mask. Many members are aliases that share a bit with an earlier
 * member rather than adding a new one.
 */
using System;


namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Bit flags of device capabilities. Each capability owns one bit.
    /// </summary>
    [Flags]
    public enum DeviceFunctions
    {
        None = 0,

        HarmonicListDownload = (1 << 0),
        LocalEventTriggering = (1 << 1),
        Waveforms = (1 << 2),
        HarmonicListExtendedDownload = (1 << 3),
        LocalEventTriggerConfiguration = (1 << 4),
        MustWrapMessages = (1 << 5),
        DigitalChannels = (1 << 6),
        RemoteConfig = (1 << 7),
        AlarmTable = (1 << 8),

        /// <summary>
        /// 0x1FF covers bits 0 to 8, every flag up to AlarmTable. Newer capabilities start at bit
        /// 9, above this mask.
        /// </summary>
        LegacyFlags = 0x1FF,

        ObtarelPmuR2 = (1 << 9),
        R2SupportsSdFlashMemory = (1 << 10),
        SupportsRewiring = (1 << 11),
        SupportsRemoteRackGui = (1 << 12),
        ObtarelPmuR1F = (1 << 13),
        ObtarelPmuRX = (1 << 14),
        SupportsRoundtripTimeSync = (1 << 15),
        PmuPdcFunc = (1 << 16),
        SupportsMobileV2Func = (1 << 17),
        /// <summary>
        /// An alias shares its target's bit, so setting PMU_RX also sets
        /// CanHandleCalculatedFlashRequest, RxFilter, Remote and PmuRequiresExternalSupply, and a
        /// check for any one of them cannot tell them apart.
        /// </summary>
        PMU_RX = ObtarelPmuRX,
        CanHandleCalculatedFlashRequest = ObtarelPmuRX,
        /// <summary>
        /// CanRefreshProfilesAfterFwUpgrade shares bit 18 with OutdoorModem, so the two can never
        /// be set or cleared separately.
        /// </summary>
        OutdoorModem = (1 << 18),
        CanRefreshProfilesAfterFwUpgrade = OutdoorModem,
        F11_SupportsPhaseChannelReorder = SupportsRewiring,
        F13_IsSmartPmuR1a = ObtarelPmuR1F,
        F14_IsSPmuR1Device = ObtarelPmuRX,
        F16_SupportsMobileNetworkTypeChoicePreference = SupportsMobileV2Func,
        Aggregate10minHarmonics = HarmonicListDownload,
        AggregateOnlyMajorHarmonics = HarmonicListExtendedDownload,
        ExtendedHarmonicAggregates = HarmonicListExtendedDownload,
        Eventing = LocalEventTriggering,
        LocalEvents = LocalEventTriggerConfiguration,
        SuperCookie = MustWrapMessages,
        DigitalIo = DigitalChannels,
        RemoteConfigSet = RemoteConfig,
        SdMemory = R2SupportsSdFlashMemory,
        PhasorOutputRewiring = SupportsRewiring,
        EmbeddedGui = SupportsRemoteRackGui,
        TimeSync = SupportsRoundtripTimeSync,
        ModemIpSetting = SupportsMobileV2Func,
        RxFilter = ObtarelPmuRX,
        Remote = ObtarelPmuRX,
        DroppedPacketDomain = ObtarelPmuR2,
        PmuRequiresMainsSupply = ObtarelPmuR1F,
        PmuRequiresExternalSupply = ObtarelPmuRX,
        /// <summary>
        /// ObtarelPmu equals LegacyFlags (0x1FF), a nine-bit mask, so HasFlag(ObtarelPmu) is true
        /// only when all of bits 0 to 8 are set.
        /// </summary>
        ObtarelPmu = LegacyFlags,
        ObtarelPmuDual = ObtarelPmuR2,
        ObtarelPmuIEEEPower = PmuPdcFunc,
        // The function bits of an R2 hello.
        PmuSupportCommandsAndReplies = (1 << 19),
        PmuCanControlAttenuator = (1 << 20),
        PmuCanControlRelay = (1 << 21),
        PmuCanControlDac = (1 << 22),
        PmuSupportGpsModel = (1 << 23),
        PmuCanAcceptFirmware = (1 << 24),
        PmuRequiresPowerAdaptor = (1 << 25),
        PmuSupportGridVoltage = (1 << 26),
        PmuSupportAdaption = (1 << 27),
        PmuSupportNetworkModel = (1 << 28),
        PmuRequiresGridVoltage = (1 << 29),
        MetSens = (1 << 30),
        /// <summary>
        /// eSense uses bit 31, the sign bit of the int base type, so any value holding it is
        /// negative; eSense alone is int.MinValue.
        /// </summary>
        eSense = (1 << 31),
    }
}
