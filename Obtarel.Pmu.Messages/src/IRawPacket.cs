/*
 * Defines a raw packet awaiting conversion: PMU id, timestamp, status, trigger events, phasor
 * setup and indexed data frames. Extension methods classify a packet by its status bits or by the
 * device type in its setup.
 */
using System;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// A raw message that is waiting parsing or conversion.
    /// </summary>
    [CLSCompliant(false)]
    public interface IRawPacket
    {
        int PmuId { get; }
        Timestamp Timestamp { get; set; }
        PacketStatus Status { get; set; }
        LocalTriggerType FrameEvents { get; }
        IPhasorSetup PhasorSetup { get; }
        IIndexable<IRawFrame> DataFrames { get; }
        int GridFrequency { get; }
    }

    [CLSCompliant(false)]
    public static class IPacketExt
    {
        public static bool IsValid(this IRawPacket packet)
        {
            // Tests only the Invalid bit; Incomplete or other bits still count as valid.
            return !packet.Status.IsFlagSet(PacketStatus.Invalid);
        }

        public static bool IsRealTime(this IRawPacket packet)
        {
            return packet.Status.IsRealTime();
        }

        public static bool IsReceivedFromMemory(this IRawPacket packet)
        {
            // True only when none of the Invalid, InitialDownload or Incomplete bits is set; other
            // status bits are ignored.
            return (packet.Status & (PacketStatus.Invalid | PacketStatus.InitialDownload | PacketStatus.Incomplete)) == 0;
        }

        public static bool IsObtarelPmuR2Packet(this IRawPacket packet)
        {
            // Requires an exact DeviceType match, while IsObtarelLinkPacket only tests a flag.
            return packet.PhasorSetup != null && packet.PhasorSetup.DeviceType == PmuProperties.PmuIv;
        }

        public static bool IsObtarelLinkPacket(this IRawPacket packet)
        {
            // HasFlag passes whenever the ObtarelLink bit is present, whatever other device bits
            // are set; a null setup yields false.
            return packet.PhasorSetup != null && packet.PhasorSetup.DeviceType.HasFlag(PmuProperties.ObtarelLink);
        }
    }
}
