/*
 * Copy-on-write helpers over ISdMemoryInfo: Copy always builds an immutable SdMemoryInfo with the
 * same values, and each Change method replaces one group of values while keeping the rest.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking {
  public static class SdMemoryInfoExt {

    public static ISdMemoryInfo Copy(this ISdMemoryInfo other) {
      // Reads each property once, so a mutable source can change afterwards without affecting the
      // result.
      return new SdMemoryInfo(other.ReceivedSdStatus, other.ReceivedFlashStatus, other.SdCardReady,
                              other.OldestFlashFrame, other.OldestSdCardFrame, other.CurrentFrame, other.SdCardMaxCapacity);
    }

    /// <summary>
    /// Each Change method returns the input itself when nothing differs, so comparing the result to
    /// the input by reference shows whether a change happened; otherwise a new SdMemoryInfo is
    /// built.
    /// </summary>
    public static ISdMemoryInfo ChangeFlags(this ISdMemoryInfo other,
                                            bool receivedSd, bool receivedFlash, bool sdReady) {
      if (other.ReceivedSdStatus == receivedSd && other.ReceivedFlashStatus == receivedFlash &&
          other.SdCardReady == sdReady) {
        return other;
      }
      return new SdMemoryInfo(receivedSd, receivedFlash, sdReady,
                              other.OldestFlashFrame, other.OldestSdCardFrame, other.CurrentFrame, other.SdCardMaxCapacity);
    }

    public static ISdMemoryInfo ChangeOldest(this ISdMemoryInfo other, long oldestFlash, long oldestSdFrame) {
      if (other.OldestFlashFrame == oldestFlash && other.OldestSdCardFrame == oldestSdFrame) {
        return other;
      }
      return new SdMemoryInfo(other.ReceivedSdStatus, other.ReceivedFlashStatus, other.SdCardReady,
                              oldestFlash, oldestSdFrame, other.CurrentFrame, other.SdCardMaxCapacity);
    }

    public static ISdMemoryInfo ChangeCurrent(this ISdMemoryInfo other, long currentFrame) {
      if (other.CurrentFrame == currentFrame) {
        return other;
      }
      return new SdMemoryInfo(other.ReceivedSdStatus, other.ReceivedFlashStatus, other.SdCardReady,
                              other.OldestFlashFrame, other.OldestSdCardFrame, currentFrame, other.SdCardMaxCapacity);
    }

    public static ISdMemoryInfo ChangeSdCapacity(this ISdMemoryInfo other, long? newCapacity) {
      // Nullable comparison: null equals only null, so going from an unknown capacity to any
      // value, or back, builds a new instance.
      if (other.SdCardMaxCapacity == newCapacity) {
        return other;
      }
      return new SdMemoryInfo(other.ReceivedSdStatus, other.ReceivedFlashStatus, other.SdCardReady,
                              other.OldestFlashFrame, other.OldestSdCardFrame, other.CurrentFrame, newCapacity);
    }
  }
}
