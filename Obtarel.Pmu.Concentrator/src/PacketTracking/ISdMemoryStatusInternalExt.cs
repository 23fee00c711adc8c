using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Data;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Works out the frame range the device memory holds from its reported SD and flash status.
	/// </summary>
	internal static class ISdMemoryStatusInternalExt
	{
		/// <summary>
		/// How do we know the device memory goes from this value up to CurrentFrame?
		/// ReceivedFlashStatus and not ReceivedSdStatus: the lowest valid message counter from the settings.
		/// SdCardReady and OldestSdCardFrame older than OldestFlashFrame: the SD card has the oldest packet.
		/// Otherwise: the flash has the oldest packet.
		/// </summary>
		public static uint GetOldestPacketCounter(this ISdMemoryInfo info)
		{
			// Flash status has arrived but SD status has not, so the true oldest frame is unknown
			// and the configured lower bound is used.
			if (info.ReceivedFlashStatus
				&& !info.ReceivedSdStatus)
			{
				return SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter;
			}
			// The SD card counts only when it is ready and its oldest frame is older than the
			// flash one; otherwise flash decides.
			if (info.SdCardReady
				&& info.OldestSdCardFrame < info.OldestFlashFrame)
			{
				return (uint)info.OldestSdCardFrame;
			}
			return (uint)info.OldestFlashFrame;
		}
		/// <summary>
		/// OldestPacketCounter...CurrentFrame
		/// This is the frame range of the internal memory of the device.
		/// That is, the maximum range of data the device can return for export requests.
		/// </summary>
		public static Range<uint> GetDeviceMemoryRange(this ISdMemoryInfo info)
		{
			var oldest = GetOldestPacketCounter(info);
			// If the current frame is behind the oldest one, it is raised to it, so the range is
			// never inverted and holds at least one frame.
			var curr = (uint)info.CurrentFrame;
			if (curr < oldest)
				curr = oldest;
			return new Range<uint>(oldest, curr);
		}
		/// <summary>
		/// Is the oldest packet known for this device?
		/// </summary>
		public static bool IsOldestPacketKnown(this ISdMemoryInfo info)
		{
			// Only true once both SD and flash status have been received; before that the oldest
			// counter may be the settings fallback.
			return info.ReceivedSdStatus && info.ReceivedFlashStatus;
		}

		#region Extensions to extensions.... :(

		/// <summary>Returns the oldest frame counter stored in the device's memory (SD card or flash).</summary>
		/// <param name="memoryStatus">The internal SD memory status.</param>
		/// <returns>The lowest packet counter available on the device.</returns>
		public static uint GetOldestPacketCounter(this ISdMemoryStatusInternal memoryStatus)
		{
			return GetOldestPacketCounter(memoryStatus.SdMemoryInfo);
		}
		/// <summary>Returns the inclusive frame range [OldestPacketCounter, CurrentFrame] stored in the device's memory.</summary>
		/// <param name="memoryStatus">The internal SD memory status.</param>
		/// <returns>The range of frames available on the device.</returns>
		public static Range<uint> GetDeviceMemoryRange(this ISdMemoryStatusInternal memoryStatus)
		{
			return GetDeviceMemoryRange(memoryStatus.SdMemoryInfo);
		}
		/// <summary>Returns whether the oldest packet on the device is known.</summary>
		/// <param name="memoryStatus">The internal SD memory status.</param>
		/// <returns><c>true</c> if the oldest packet is known.</returns>
		public static bool IsOldestPacketKnown(this ISdMemoryStatusInternal memoryStatus)
		{
			return IsOldestPacketKnown(memoryStatus.SdMemoryInfo);
		}
		#endregion
	}
}
