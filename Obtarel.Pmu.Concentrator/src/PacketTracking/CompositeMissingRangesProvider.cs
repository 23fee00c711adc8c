/*
 * Combines several missing-range trackers, ordered by descending priority, into one. Memory status
 * counts as known only when every tracker knows it, missing packets are summed, and
 * ContainsMissingItems holds if any tracker has items. New ranges go only to the highest-priority
 * tracker, removals go to every tracker, and the next range is the one with the highest status
 * priority across all trackers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;
using Obtarel.Collections;
using System.Collections.Concurrent;
using Obtarel.Pmu.Concentrator.PmuState;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    internal class CompositeMissingRangesProvider : IMissingRangesTracker
    {
        readonly IMissingRangesTracker[] _providers;

        public CompositeMissingRangesProvider(params IMissingRangesTracker[] trackers)
        {
            // Sorts a copy so the caller's params array keeps its order; the sort key is the
            // negated priority, so larger priorities come first.
            var copy = new List<IMissingRangesTracker>(trackers);

            // sort by descending priority
            copy.InsertionSort(p => -(int)p.Priority);

            _providers = copy.ToArray();
        }

        public bool IsMemoryStatusKnown
        {
            get
            {
                return _providers.All(p => p.IsMemoryStatusKnown);
            }
        }

        public long NumberOfMissingPackets
        {
            get
            {
                // Reports zero until every tracker knows its memory status, so a partial sum is
                // never returned.
                if (!IsMemoryStatusKnown) return 0;
                return _providers.Sum(p => p.NumberOfMissingPackets);
            }
        }

        ///<summary>Priority for the next missing range, returns LowestPriority when no missing ranges are available.</summary>
        public RequestPriority Priority
        {
            get
            {
                // Trackers are in descending priority, so the first one with a pending range is
                // the highest-priority tracker that has work.
                var provider = _providers.FirstOrDefault(p => p.GetNextMissingRange() != null);
                if (provider != null)
                {
                    return provider.Priority;
                }

                return RequestPriority.LowestPriority;
            }
        }

        public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
        {
            IStatusRange<IRangeRequestInfo> range = null;

            // Return the highest priority from the providers, null if no provider has missing ranges.
            foreach (var provider in _providers)
            {
                var r = provider.GetNextMissingRange();
                if (r != null)
                {
                    // The strict comparison keeps the earlier tracker's range when two ranges have
                    // equal priority.
                    if (range == null || r.Status.Priority > range.Status.Priority)
                    {
                        range = r;
                    }
                }
            }

            return range;
        }

        public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
        {
            // Requires at least one tracker; the range is added only to the highest-priority one.
            _providers[0].AddMissingRange(range, info);
        }

        public void RemoveMissingRange(Range<uint> range, Fps fps)
        {
            foreach (var provider in _providers)
            {
                provider.RemoveMissingRange(range, fps);
            }
        }

        public void RemoveAllMissingRanges()
        {
            foreach (var provider in _providers)
            {
                provider.RemoveAllMissingRanges();
            }
        }

        public bool ContainsMissingItems
        {
            get
            {
                return _providers.Any(p => p.ContainsMissingItems);
            }
        }
    }
}
