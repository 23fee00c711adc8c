using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Finds stretches of the map that were received below the target rate, or not at all, and
	/// marks them for a new request at that rate.
	/// </summary>
	internal class LowResPacketSearcher
	{
		private readonly Fps _fpsThreshold;

		/// <summary>Creates a new searcher with the given FPS threshold.</summary>
		/// <param name="targetFps">The FPS below which a range is considered low-resolution.</param>
		public LowResPacketSearcher(Fps targetFps)
		{
			_fpsThreshold = targetFps;
		}

		/// <summary>
		/// Analyzes the given full map, and returns a list of ranges which need to be requested with a low rate.
		/// </summary>
		/// <param name="fullMap">A map of all data ranges we currently have.</param>
		/// <returns>Ranges of packets that should be requested from the device as low-resolution data.</returns>
		public IIndexable<IStatusRange<IRangeRequestInfo>> GetLowResRanges(
			IEnumerable<IStatusRange<PacketInfo>> fullMap)
		{
			var ranges = new List<IStatusRange<IRangeRequestInfo>>();
			var tmp = new List<IStatusRange<PacketInfo>>(fullMap);
			if (tmp.Count == 0)
			{
				return IIndexableExt.Empty<IStatusRange<IRangeRequestInfo>>();
			}
			// Sorting by start is needed because the gap test compares each range with the end of
			// the one before it.
			tmp.Sort(m => m.Range.Start);
			// lastEnd holds one past the previous range's end; it starts at the first range's
			// start so the first range is not taken as a gap.
			var lastEnd = tmp[0].Range.Start;
			byte numFps = _fpsThreshold.Value;
			foreach (var range in tmp)
			{
				// Ranges already flagged as accepted low-res are skipped for requests but still
				// move lastEnd forward.
				if ((range.Status.Status & StatusChecksAccept.Lowres) == 0)
				{
					// There is a gap before this range. A slow range is joined to the gap, so one
					// request covers both; a fast range requests only the gap.
					if (range.Range.Start > lastEnd)
					{
						if (range.Status.Speed.Value < numFps)
						{
							ranges.Add(CreateMissingRange(lastEnd, range.Range.End));
						}
						else
						{
							ranges.Add(CreateMissingRange(lastEnd, range.Range.Start - 1));
						}
					}
					else if (range.Status.Speed.Value < numFps)
					{
						ranges.Add(CreateMissingRange(range.Range.Start, range.Range.End));
					}
				}
				// For example, a range ending at 99 sets lastEnd to 100, so a next range starting
				// at 100 is contiguous and one at 101 leaves a gap.
				lastEnd = range.Range.End + 1;
			}

			return ranges.AsIndexable();
		}

		private StatusRange<IRangeRequestInfo> CreateMissingRange(uint from, uint to)
		{
			return new StatusRange<IRangeRequestInfo>(new Range<uint>(from, to),
				(IRangeRequestInfo)new RangeRequestInfo(_fpsThreshold, SpeedPolicy.GreaterOrEqual,
					"LowResPacketSearcher", RequestPriority.Normal));
		}
	}
}
