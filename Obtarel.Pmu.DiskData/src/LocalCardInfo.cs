/*
 * Holds what is known about one PMU's local card: its path, firmware build, capacity, blocks per
 * frame and the frame ranges found on it. Two helpers clip those ranges to a time window or a
 * counter window.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.DiskData
{
    public class LocalCardInfo
    {
        private int? _targetPmuId;

        public int PmuID { get; set; }
        public int TargetPmuID
        {
            // Until a target is set explicitly, the target is the PMU itself.
            get { return _targetPmuId ?? PmuID; }
            set { _targetPmuId = value; }
        }

        public string Path { get; set; }
        public uint FwBuild { get; set; }
        public uint TotalCapacity { get; set; }
        public FrameRange TotalRange { get; set; }
        public List<FrameRange> Ranges { get; set; }
        public byte BlocksPerFrame { get; set; }

        public LocalCardInfo()
        {
            Ranges = new List<FrameRange>();
            TotalRange = new FrameRange();
            // Defaults to 5 blocks per frame unless a caller overrides it.
            BlocksPerFrame = 5;
        }

        public IEnumerable<FrameRange> GetFrameRangesForTimeRange(Range<System.DateTime> timeRange)
        {
            // Ranges outside the window intersect to null and are dropped. The query is lazy, so
            // it reflects Ranges as they are when enumerated.
            return Ranges.Select(r => r.IntersectWithTimeRange(timeRange)).Where(r => r != null);
        }

        public IEnumerable<FrameRange> GetFrameRangesForCounterRange(Range<uint> counterRange)
        {
            return Ranges.Select(r => r.IntersectWithCounterRange(counterRange)).Where(r => r != null);
        }
    }
}
