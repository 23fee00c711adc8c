using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Export bits. Up to 16 they add columns. From 256 up they change how values are computed or
    /// written.
    /// </summary>
    [Flags]
    public enum ExportAdminColumns
    {
        None = 0,
        NeutralChannels = 1,
        TimeReceived = 2,
        PacketStatus = 4,
        MessageCounter = 8,
        CpuTemperature = 16,

        /// <summary>
        /// Bits 32 to 128 are left unused between the columns and the options.
        /// </summary>
        ApplyClampCompensation = 256,
        SwapRealAndImagComplexParts = 512,
        UseSimpleGpsSyncStatus = 1024,
        ExtrapolateToFutureFramesIfNeeded = 2048,
        UseNeutralsForPosSym = 4096,
        ExportSymmetriesOnly = 8192,
        /// <summary>
        /// Without this flag the exported ROCOF is denoised.
        /// </summary>
        RawRocof = 16384, //default flag is denoise rocof : if you want raw rocof, use this flag
        BatteryVoltage = 32768,
        // Look for missing frames in all buffered data.
        SourceAllBufferedData = 65536,
    }
}
