/*
 * Finds the gaps in a numbered span, given the numbers that are present, and returns them as
 * inclusive ranges. Items are expected in ascending order. An expected-counter walk records a gap
 * whenever an item skips ahead, then records the tail that follows the last item.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
    public static class MissingRangesList
    {
        [CLSCompliant(false)]
        public static List<Range<uint>> GetMissingRanges(Range<uint> totalExpectedRange, IEnumerable<uint> items)
        {
            uint expectedCounter = totalExpectedRange.Start;
            var missingRangesList = new MutableRangeList();
            
            foreach (var item in items)
            {
                // For the span 1..10 with items 2, 3, 7, the walk adds gap 1..1 and moves the
                // counter to 4. It then adds 4..6, moves the counter to 8, and the tail adds
                // 8..10. A repeated item adds no gap.
                if (item > expectedCounter)
                    missingRangesList.Insert(expectedCounter, item - 1);

                expectedCounter = item + 1u;
            }

            if (totalExpectedRange.End >= expectedCounter)
                    missingRangesList.Insert(expectedCounter, totalExpectedRange.End);

            return missingRangesList.ToImmutableRangeList();
        }

        [CLSCompliant(false)]
        public static List<Range<long>> GetMissingRanges(Range<long> totalExpectedRange, IEnumerable<long> items, long delta = 1)
        {
            long expectedCounter = totalExpectedRange.Start;
            var missingRangesList = new MutableRangeListLong();
            
            foreach (var item in items)
            {
                if (item > expectedCounter)
                    missingRangesList.Insert(expectedCounter, item - delta);

                expectedCounter = item + delta;
            }

            if (totalExpectedRange.End >= expectedCounter)
                    missingRangesList.Insert(expectedCounter, totalExpectedRange.End);

            return missingRangesList.ToImmutableRangeList();
        }
    }
}
