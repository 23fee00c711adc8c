/*
 * Holds a device's current memory status, starting from the default SdMemoryInfo with nothing
 * received.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking {
  internal class SdMemoryStatus : ISdMemoryStatusInternal, ISdMemoryStatus {
    public ISdMemoryInfo SdMemoryInfo { get; set; }

    public SdMemoryStatus() {
      SdMemoryInfo = new SdMemoryInfo();
    }
  }
}
