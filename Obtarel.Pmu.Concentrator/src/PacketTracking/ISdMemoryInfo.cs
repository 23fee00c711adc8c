using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Describes which frame counters the device still holds in flash and on the SD card.
    /// </summary>
    public interface ISdMemoryInfo
    {
        /// <summary>
        /// Newest frame counter seen; OldestSdCardFrame is worked out against it, which is why that
        /// value can go negative.
        /// </summary>
        long CurrentFrame { get; }
        /// <summary>
        /// Only meaningful once ReceivedFlashStatus is true.
        /// </summary>
        long OldestFlashFrame { get; }

        /// <summary>
        /// Can be negative, if we've read the oldest card frame from status message, but no packets
        /// have been received yet (thus not setting the <see cref="CurrentFrame"/> of this object)
        /// Also this value is NOT valid if not <see cref="ReceivedSdStatus"/>
        /// </summary>
        long OldestSdCardFrame { get; }


        /// <summary>
        /// Null when the status message carried no capacity figure.
        /// </summary>
        long? SdCardMaxCapacity { get; }

        /// <summary>
        /// True after we've received a status message that included flash memory info.
        /// (flash SHOULD be supported, hence not-null..)
        /// </summary>
        bool ReceivedFlashStatus { get; }

        /// <summary>
        /// True if SD card is ready, has media and has been initialized
        /// </summary>
        bool SdCardReady { get; }

        /// <summary>
        /// True after we've received at least one status message that included sd status.
        /// This flag is false if device doesn't have/support SD card.
        /// </summary>
        bool ReceivedSdStatus { get; }
    }

    /// <summary>
    /// Public read-only view; the setter exists only on the internal interface, so outside code
    /// cannot replace the memory info.
    /// </summary>
    public interface ISdMemoryStatus
    {
        /// <summary>
        /// Represents the frame-range that we think is available on the board.
        /// </summary>
        ISdMemoryInfo SdMemoryInfo { get; }
    }

    /// <summary>
    /// The new setter hides the inherited getter; code holding only ISdMemoryStatus sees just the
    /// getter.
    /// </summary>
    internal interface ISdMemoryStatusInternal : ISdMemoryStatus
    {
        new ISdMemoryInfo SdMemoryInfo { get; set; }
    }
}
