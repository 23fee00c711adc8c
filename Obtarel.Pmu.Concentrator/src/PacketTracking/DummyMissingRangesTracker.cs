/*
 * Acts as a tracker that never has ranges to request: counts are zero, no next range is returned,
 * and individual adds and removals are ignored. It does clear the shared range source's map, once
 * on construction and again on RemoveAllMissingRanges, while memory status comes from whether the
 * oldest packet is known.
 */
using System;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    internal class DummyMissingRangesTracker : IMissingRangesTracker
    {
        private IMissingRangesSource _data;
        private ISdMemoryStatusInternal _memoryStatus;
        private RequestPriority _priority;

        public DummyMissingRangesTracker(RequestPriority priority, ISdMemoryStatusInternal memoryStatus, IMissingRangesSource missingRanges)
        {
            _priority = priority;
            _data = missingRanges;
            _memoryStatus = memoryStatus;
            // Clearing here drops any entries already in the source's map as soon as this tracker
            // is built.
            _data.Map.Clear();
        }

        ///<summary>Returns true if container has any missing packet to request.</summary>
        public bool ContainsMissingItems
        {
            get { return false; }
        }

        public bool IsMemoryStatusKnown
        {
            get { return _memoryStatus.IsOldestPacketKnown(); }
        }

        public long NumberOfMissingPackets
        {
            get { return 0; }
        }

        public RequestPriority Priority
        {
            get { return _priority; }
        }

        public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
        {
            // ignore ;)
        }

        public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
        {
            // No more ranges to attend.
            return null;
        }

        public void RemoveAllMissingRanges()
        {
            _data.Map.Clear();
        }

        public void RemoveMissingRange(Range<uint> range, Fps fps)
        {
            //  ignore ;)
        }
    }
}
