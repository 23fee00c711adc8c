using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public static class FrameRangeIntersectionExt
    {
        /// <summary>
        /// For each range that overlaps the probe, the range cut to the overlap by intersect, which
        /// gets the range and the overlap's first and last frame; bounds are ordered by compare.
        /// </summary>
        public static List<FrameRange> GetIntersection(this IEnumerable<FrameRange> ranges, FrameRange probe,
            Func<FrameTimeInfo, FrameTimeInfo, long> compare, Func<FrameRange, FrameTimeInfo, FrameTimeInfo, FrameRange> intersect)
        {
            var result = new List<FrameRange>();
            foreach (var range in ranges)
            {
                if (compare(range.Start, probe.End) > 0 || compare(range.End, probe.Start) < 0)
                    continue;
                var start = compare(range.Start, probe.Start) >= 0 ? range.Start : probe.Start;
                var end = compare(range.End, probe.End) <= 0 ? range.End : probe.End;
                result.Add(intersect(range, start, end));
            }
            return result;
        }
    }
}
