/*
 * Wraps one range map of PacketInfo and exposes that same instance both as a writable map and as a
 * read-only view; the parameterless constructor creates a new empty RangeMap.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking {
  internal class PacketInfoMap : IPacketInfoMapInternal, IPacketInfoMap {
    private readonly IRangeMap<PacketInfo> _map;

    public PacketInfoMap(IRangeMap<PacketInfo> rangeMap) {
      rangeMap.ThrowIfNull("rangeMap");
      _map = rangeMap;
    }

    public PacketInfoMap()
      : this(new RangeMap<PacketInfo>()) {
    }

    public IRangeMap<PacketInfo> PacketMap { get { return _map; } }

    public IRangeMapView<PacketInfo> PacketMapView {
      get { return _map; }
    }

    public void Clear() {
      _map.Clear();
    }
  }
}
