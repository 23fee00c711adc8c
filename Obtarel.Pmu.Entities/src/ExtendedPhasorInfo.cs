/*
 * Packs phasor status into one long and unpacks it again. Four boolean flags each own one high
 * bit, and the low 16 bits carry a half-precision frame latency. ToExtendedFlags and
 * FromExtendedFlags are the two directions. The Is...FlagSet helpers test one bit on raw flags
 * without building a struct. SetInvalid returns a marked copy and leaves the original value
 * unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
	public partial struct ExtendedPhasorInfo
	{
		public const long LatencyEncodedFlag = 4611686018427387904L;

		public const long InvalidDataFlag = 2305843009213693952L;

		public const long GpsInvalidFlag = 1152921504606846976L;

		public const long FreqInvalidFlag = 576460752303423488L;

		public bool PerFrameLatency { get; }

		public bool IsDataInvalid { get; }

		public bool IsGpsInvalid { get; set; }

		public bool IsFreqInvalid { get; set; }

		public float FrameLatency { get; }

		public long ConvertToFlags()
		{
			return ToExtendedFlags(this);
		}

		public static long ToExtendedFlags(ExtendedPhasorInfo info)
		{
			long flags = 0L;
			if (info.PerFrameLatency)
			{
				flags = flags.SetBits(LatencyEncodedFlag);
			}
			if (info.IsDataInvalid)
			{
				flags = flags.SetBits(InvalidDataFlag);
			}
			if (info.IsGpsInvalid)
			{
				flags = flags.SetBits(GpsInvalidFlag);
			}
			if (info.IsFreqInvalid)
			{
				flags = flags.SetBits(FreqInvalidFlag);
			}
			// The latency bits are always ORed in; on decode they are read back only when
			// LatencyEncodedFlag is set.
			flags |= new Half(info.FrameLatency).GetBits();
			return flags;
		}

		public static ExtendedPhasorInfo FromExtendedFlags(long flags)
		{
			bool isDataInvalid = IsDataInvalidFlagSet(flags);
			bool gpsInvalid = flags.AreBitsSet(GpsInvalidFlag);
			// Example: flags = InvalidDataFlag | GpsInvalidFlag decodes as data and GPS invalid,
			// frequency valid, and a null latency, because LatencyEncodedFlag is clear.
			float? perFrameLatency = default(float?);
			if (flags.AreBitsSet(LatencyEncodedFlag))
			{
				perFrameLatency = (float)Half.ToHalf((ushort)(flags & 0xFFFF));
			}
			bool freqInvalid = flags.AreBitsSet(FreqInvalidFlag);
			return new ExtendedPhasorInfo(isDataInvalid, gpsInvalid, perFrameLatency, freqInvalid);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsDataInvalidFlagSet(long flags)
		{
			return flags.AreBitsSet(InvalidDataFlag);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsGpsInvalidFlagSet(long flags)
		{
			return flags.AreBitsSet(GpsInvalidFlag);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsFreqInvalidFlagSet(long flags)
		{
			return flags.AreBitsSet(FreqInvalidFlag);
		}

		/// <summary>
		/// Data invalid is forced to true while the GPS flag, the frequency flag and the latency
		/// carry over; this struct value itself is not modified.
		/// </summary>
		public ExtendedPhasorInfo SetInvalid()
		{
			return new ExtendedPhasorInfo(true, IsGpsInvalid, FrameLatency, IsFreqInvalid);
		}
	}
}
