/*
 * Holds three fixed flash-upload presets, Binary, Ascii and PmuR2, which differ only in page size
 * and in whether data is sent as ASCII. Each preset carries the same table of address ranges
 * allowed for each device type and memory location. Extension methods search that table and work
 * out the page size in bytes as blocks times block size.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.FlashUpload
{
	public class FlashUploadSettings : IFlashUploadSettings
	{
		public ushort PageSizeInBlocks { get; private set; }

		public ushort BlockSizeInBytes { get; private set; }

		public bool MustSendAsciiData { get; private set; }

		public IEnumerable<FlashUploadRegion> Regions { get { return _regions; } }

		private readonly List<FlashUploadRegion> _regions = new List<FlashUploadRegion> ();

		/// <summary>
		/// Every preset starts from these defaults, with 256-byte blocks, and gets its own copy of
		/// the same five-entry region table. The static presets then override the page size and the
		/// ASCII flag through object initializers.
		/// </summary>
		private FlashUploadSettings ()
		{
			PageSizeInBlocks = 16;
			BlockSizeInBytes = 256;
			MustSendAsciiData = false;

			_regions.Add (new FlashUploadRegion (FlashUploadDeviceType.PmuWithInternalComm, FlashMemoryLocation.External, new Range<uint> (3473408u, 3670016u)));
			_regions.Add (new FlashUploadRegion (FlashUploadDeviceType.PmuWithInternalComm, FlashMemoryLocation.Internal, new Range<uint> (12599296u, 12713984u)));
			_regions.Add (new FlashUploadRegion (FlashUploadDeviceType.PmuRev1WithExternalComm, FlashMemoryLocation.CommModule, new Range<uint> (201326592u, 202375167u)));
			_regions.Add (new FlashUploadRegion (FlashUploadDeviceType.PmuRev2WithExternalComm, FlashMemoryLocation.ObtarelPmuR2, new Range<uint> (201457664u, 202374912u)));
			// Rev2 external-comm devices and Sterlink devices share the same location and the same
			// address range.
			_regions.Add (new FlashUploadRegion (FlashUploadDeviceType.PmuRev2Sterlink, FlashMemoryLocation.ObtarelPmuR2, new Range<uint> (201457664u, 202374912u)));
		}

		private static readonly FlashUploadSettings _binary = new FlashUploadSettings ();
		/// <summary>
		/// Ascii pages come to 4 × 256 = 1024 bytes and PmuR2 pages to 2 × 256 = 512 bytes, against
		/// 16 × 256 = 4096 for Binary.
		/// </summary>
		private static readonly FlashUploadSettings _ascii = new FlashUploadSettings { PageSizeInBlocks = 4, MustSendAsciiData = true };
		private static readonly FlashUploadSettings _pmuR2 = new FlashUploadSettings { PageSizeInBlocks = 2, MustSendAsciiData = true, };

		public static IFlashUploadSettings Binary { get { return _binary; } }

		public static IFlashUploadSettings Ascii { get { return _ascii; } }

		public static IFlashUploadSettings PmuR2 { get { return _pmuR2; } }
	}

	public static class FlashUploadSettingsExt
	{
		/// <summary>
		/// Matches on location only, so for ObtarelPmuR2 the first matching entry, the Rev2
		/// external-comm one, is returned. Enumerable.First throws InvalidOperationException when
		/// no region has the location.
		/// </summary>
		public static FlashUploadRegion GetRegionByLocation (this IFlashUploadSettings @this, FlashMemoryLocation location)
		{
			return @this.Regions.First (r => r.Location == location);
		}

		/// <summary>
		/// Unlike GetRegionByLocation, this needs one entry that pairs both this device type and
		/// this location.
		/// </summary>
		public static bool IsValidRegion (this IFlashUploadSettings @this, FlashUploadDeviceType device, FlashMemoryLocation location)
		{
			return @this.Regions.Any (r => r.Location == location && r.DeviceType == device);
		}
	}

	public class FlashUploadRegion
	{
		private readonly FlashUploadDeviceType _deviceType;
		private readonly FlashMemoryLocation _location;
		private readonly Range<uint> _range;

		public FlashUploadDeviceType DeviceType { get { return _deviceType; } }

		public FlashMemoryLocation Location { get { return _location; } }

		public Range<uint> Range { get { return _range; } }

		public FlashUploadRegion (FlashUploadDeviceType device, FlashMemoryLocation location, Range<uint> range)
		{
			_deviceType = device;
			_location = location;
			_range = range;
		}
	}

	public static class IFlashUploadSettingsExt
	{
		/// <summary>
		/// The ushort operands are multiplied as int, e.g. 16 × 256 = 4096.
		/// </summary>
		public static int PageSizeInBytes (this IFlashUploadSettings settings)
		{
			return settings.PageSizeInBlocks * settings.BlockSizeInBytes;
		}
	}
}
