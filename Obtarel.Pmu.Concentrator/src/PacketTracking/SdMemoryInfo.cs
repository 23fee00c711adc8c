/*
 * Two holders of the same SD card and flash memory status: an immutable one whose values are fixed
 * at construction, and a mutable one with settable properties.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking {
  /// <summary>
  /// Immutable; the extension methods in SdMemoryInfoExt build new instances instead of changing an
  /// existing one.
  /// </summary>
  internal class SdMemoryInfo : ISdMemoryInfo {
    private readonly bool _receivedSdStatus;
    private readonly bool _receivedFlashStatus;
    private readonly long _oldestFlashFrame;
    private readonly long _oldestSdCardFrame;
    private readonly long _currentFrame;
    private readonly bool _sdCardReady;
    private readonly long? _sdCardCapacity;

    public bool ReceivedSdStatus {
      get { return _receivedSdStatus; }
    }

    public bool ReceivedFlashStatus {
      get { return _receivedFlashStatus; }
    }

    public long OldestFlashFrame {
      get { return _oldestFlashFrame; }
    }

    public long OldestSdCardFrame {
      get { return _oldestSdCardFrame; }
    }

    public long CurrentFrame {
      get { return _currentFrame; }
    }

    public bool SdCardReady {
      get { return _sdCardReady; }
    }

    public long? SdCardMaxCapacity {
      get { return _sdCardCapacity; }
    }

    /// <summary>
    /// Default state: nothing received, SD card not ready, all frame counters 0 and capacity
    /// unknown (null).
    /// </summary>
    public SdMemoryInfo()
      : this(receivedSd: false, receivedFlash: false, sdReady: false,
             oldestFlash: 0, oldestSd: 0, current: 0, capacity: null) {
    }

    /// <summary>
    /// Parameter order differs from field order: the ready flag comes third, before the frame
    /// counters, and the extension methods pass values in this order.
    /// </summary>
    public SdMemoryInfo(bool receivedSd, bool receivedFlash, bool sdReady,
                        long oldestFlash, long oldestSd, long current, long? capacity) {
      _receivedSdStatus = receivedSd;
      _receivedFlashStatus = receivedFlash;
      _oldestFlashFrame = oldestFlash;
      _oldestSdCardFrame = oldestSd;
      _sdCardReady = sdReady;
      _currentFrame = current;
      _sdCardCapacity = capacity;
    }
  }

  /// <summary>
  /// Settable counterpart; SdMemoryInfoExt.Copy turns one into an immutable SdMemoryInfo.
  /// </summary>
  internal class SdMemoryInfoMutable : ISdMemoryInfo {
    public bool ReceivedSdStatus { get; set; }
    public bool ReceivedFlashStatus { get; set; }
    public long OldestFlashFrame { get; set; }
    public long OldestSdCardFrame { get; set; }
    public long CurrentFrame { get; set; }
    public bool SdCardReady { get; set; }
    public long? SdCardMaxCapacity { get; set; }
  }
}
