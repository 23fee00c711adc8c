using System;

namespace Obtarel.Pmu.DiskData
{
    /// <summary>
    /// Flags: several error bits can be set together; ParsedSuccessfully is zero, so test it by
    /// equality, not HasFlag.
    /// </summary>
    [Flags]
    public enum SdBlockStatus
    {
        /// <summary>
        /// Parsed successfully
        /// </summary>
        ParsedSuccessfully = 0x00000000,
        None = ParsedSuccessfully,
        /// <summary>
        /// CRC error, data corrupted
        /// </summary>
        CRC_ERROR = 0x00000002,
        /// <summary>
        /// Some bad value read, data useless
        /// </summary>
        INVALID_DATA = 0x000000004,
        /// <summary>
        /// Wrong file data (PMU ID mismatch)
        /// </summary>
        DIFFERENT_PMU_ID = 0x00000008,
        /// <summary>
        /// Error while parsing
        /// </summary>
        ERROR_WHILE_PARSING = 0X00000010,
        /// <summary>
        /// 0123456789 cookie not found
        /// </summary>
        WRONG_COOKIE = 0x00000020,
        /// <summary>
        /// Jump in time
        /// </summary>
        TIME_JUMP = 0x00000040,
        /// <summary>
        /// Set when this frame represents an internal (system) PMU sd block and is not a data packet
        /// </summary>
        SystemFrame = 0x00008000,
    }
}
