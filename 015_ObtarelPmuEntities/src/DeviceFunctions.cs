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
    }
}
