/*
 * Describes time-sync state as combinable bits. Values 0x1 to 0x8 give the pulse and sync state,
 * and 0x10 to 0x80 flag the time itself. From Locked onward, most members are aliases, so several
 * names share each value.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A flags enum where 0 means disconnected and higher bits mark invalid or corrected times.
    /// </summary>
    [Flags]
    public enum GpsStatus
    {
        Disconnected = 0,
        CableOkButNoPulse = 0x1,
        InternalPulse = 0x2,
        ValidExternalPulse = 0x4,
        /// <summary>
        /// 0x7 sets bits 0, 1 and 2, so HasFlag(ReliableTimeSync) needs all three bits.
        /// </summary>
        ReliableTimeSync = 0x7, //bits 0, 1, 2
        /// <summary>
        /// 0xF is ReliableTimeSync plus MultiplePpsDetected, so a value with all four low bits set
        /// also passes HasFlag(ReliableTimeSync).
        /// </summary>
        ReliableTimeSyncWithMultiPps = 0xF, //bits 0-3
        MultiplePpsDetected = 0x8,
        InvalidFutureTime = 0x10,
        InvalidPastTime = 0x20,
        InvalidDummyFrame = 0x40,
        TimeCorrected = 0x80,

        Locked = ReliableTimeSync,
        Good = ReliableTimeSync,
        TimestampCorrected = TimeCorrected,
        NotSynchronized_GarminFix = TimeCorrected,
        NormalOperationLockedTime = ReliableTimeSync,
        BadOrNoReceiver = Disconnected,
        OffOrUnknown = Disconnected,
        Default = Disconnected,
        ForcedNoGps = CableOkButNoPulse,
        GpsPllOutOfSync = InternalPulse,
        GpsQualityGood = ReliableTimeSync,
        ForcedGps = ReliableTimeSyncWithMultiPps,
        Gps3d = ReliableTimeSync,
        Gps3dDifferential = ReliableTimeSyncWithMultiPps,
        Reliable = ReliableTimeSync,
        LockedReliable = ReliableTimeSync,
        Normal = ReliableTimeSync,
        Off = Disconnected,
        UnlockedOrBad = Disconnected,
        BadError = CableOkButNoPulse,
        /// <summary>
        /// Aliases keep their target's bits, so Fault and LockedButError both mean InvalidPastTime
        /// (0x20), and Gps3d, Good and Normal all equal 0x7.
        /// </summary>
        TimestampInFuture = InvalidFutureTime,
        FarInFuture = InvalidFutureTime,
        LockedButError = InvalidPastTime,
        Fault = InvalidPastTime,
    }
}
