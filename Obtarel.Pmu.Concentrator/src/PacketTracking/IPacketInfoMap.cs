/*
 * Range map of per-packet info, with a read-only view for consumers and, for internal use, the
 * writable map plus Clear.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IPacketInfoMap
    {
        IRangeMapView<PacketInfo> PacketMapView { get; }
    }

    internal interface IPacketInfoMapInternal : IPacketInfoMap
    {
        IRangeMap<PacketInfo> PacketMap { get; }
        void Clear();
    }
}
