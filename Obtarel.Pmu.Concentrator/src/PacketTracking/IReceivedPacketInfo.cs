/*
 * Received item info that also carries the raw packet itself.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IReceivedPacketInfo : IReceivedItemInfo
    {
        IRawPacket Packet { get; }
    }
}
