namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Packet status flags by the names they are tested with.
    /// </summary>
    public static class MessageStatus
    {
        /// <summary>A packet received live.</summary>
        public const PacketStatus Valid = PacketStatus.Valid;
    }

    /// <summary>
    /// Packet map statuses a missing-range check accepts as already covered.
    /// </summary>
    public static class StatusChecksAccept
    {
        /// <summary>The counter is held at a lower resolution than the device has.</summary>
        public const PacketStatus Lowres = PacketStatus.DuplicateWithLowerResolution;
    }

    /// <summary>
    /// The packet status bits of a system frame (power on/off and other device events).
    /// </summary>
    public static class SystemBitfields
    {
        public const PacketStatus SystemBits = PacketStatus.SysFramesMask;
    }

    /// <summary>
    /// GPS status flags that make a timestamp untrustworthy.
    /// </summary>
    public static class TimeQuality
    {
        /// <summary>The time was found in the future or too far in the past.</summary>
        public const GpsStatus Alarm = GpsStatus.InvalidFutureTime | GpsStatus.InvalidPastTime;

        /// <summary>The time was corrected, as around a leap second.</summary>
        public const GpsStatus LeapSecond = GpsStatus.TimeCorrected;
    }
}
