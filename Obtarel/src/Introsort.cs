/*
 * Sorts any indexed sequence in place through two index-based delegates: one compares the items at
 * two positions and one swaps them. The generic overloads wrap an IList<T> and its comparer, key
 * selector or Comparison into these delegates and pass them to the static Sort. That method
 * insertion-sorts short ranges directly. Longer ranges go to an instance, which partitions three
 * ways and switches to heapsort once a depth budget runs out. A final insertion pass over the
 * whole range then finishes the small blocks that partitioning leaves unsorted.
 */
using System;
using System.Collections.Generic;

using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel
{
    /// <summary>
    /// An instance keeps the two delegates and the current heap range in fields, and heapsort
    /// overwrites that range, so one instance should drive only one sort at a time.
    /// </summary>
    public class Introsort
    {
        /// <summary>
        /// Both delegates take absolute positions in the caller's sequence. Compare returns
        /// negative, zero or positive like IComparer, and all reads and moves of items go only
        /// through these two.
        /// </summary>
        public delegate int Compare(int i, int j);
        public delegate void Swap(int i, int j);

        private Compare _compare;
        private Swap _swap;

        /// <summary>
        /// The heap range used by InnerHeapsort, Heapify and SiftDown. Heap indices are relative to
        /// _base, and _length shrinks as items are extracted.
        /// </summary>
        private int _base;
        private int _length;

        /// <summary>
        /// Ranges of at most this many items are not partitioned and are left to insertion sort; it
        /// is also the window searched for the minimum before the final insertion pass.
        /// </summary>
        private const int _insertionSortThreshhold = 27;
        /// <summary>
        /// Partitions at or above this size take their pivot from nine samples, smaller ones from
        /// five.
        /// </summary>
        private const int _medianOfFiveThreshhold = 60000;

        #region Strongly-typed interface

        /// <summary>
        /// Sort in place using the default comparer on a property selected from each item, optionally as descending.
        /// </summary>
        /// <param name="source">The list to sort.</param>
        /// <param name="selector">The <typeparamref name="T"/> member to sort by.</param>
        /// <param name="comparer">An alternative <see cref="IComparer"/> to use for <typeparamref name="TValue"/>.</param>
        /// <param name="descending">Whether to sort in reverse order.</param>
        public static void Sort<T, TValue>(IList<T> source, Func<T, TValue> selector, IComparer<TValue> comparer = null, bool descending = false)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // A null key comparer falls back to the default ordering for TValue.
            if (comparer == null)
                comparer = Comparer<TValue>.Default;

            // Combines the selector and key comparer into one IComparer<T>, so the rest of the
            // path deals only in T.
            IComparer<T> comparerT = new ProjectionComparer<T, TValue>(selector, comparer);

            // Descending order is obtained by reversing the comparer; the sorting code itself only
            // ever sorts ascending.
            if (descending)
                comparerT = comparerT.Reverse();

            Sort<T>(source, comparerT);
        }

        /// <summary>
        /// Sort in place using the default comparer on a subset of the source, on a property selected from each item, optionally as descending.
        /// </summary>
        /// <typeparam name="T">The type of the collection elements.</typeparam>
        /// <typeparam name="TValue">The type being sorted.</typeparam>
        /// <param name="source">The list to sort.</param>
        /// <param name="start">The index to begin.</param>
        /// <param name="count">Number of elements.</param>
        /// <param name="selector">The <typeparamref name="T"/> member to sort by.</param>
        /// <param name="comparer">An alternative <see cref="IComparer"/> to use for <typeparamref name="TValue"/>.</param>
        /// <param name="descending">Whether to sort in reverse order.</param>
        public static void Sort<T, TValue>(IList<T> source, int start, int count, Func<T, TValue> selector, IComparer<TValue> comparer = null, bool descending = false)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (comparer == null)
                comparer = Comparer<TValue>.Default;

            IComparer<T> comparerT = new ProjectionComparer<T, TValue>(selector, comparer);

            if (descending)
                comparerT = comparerT.Reverse();

            Sort<T>(source, start, count, comparerT);
        }

        /// <summary>
        /// Sort in place using the default order comparer on a property selected from each item (ascending).
        /// </summary>
        /// <typeparam name="T">The type of the collection elements.</typeparam>
        /// <typeparam name="TValue">The type being sorted.</typeparam>
        /// <param name="source">The list to sort.</param>
        /// <param name="selector">The <typeparamref name="T"/> member to sort by.</param>
        public static void Sort<T, TValue>(IList<T> source, Func<T, TValue> selector)
        {
            // Null comparer and false give the default key ordering, ascending.
            Sort<T, TValue>(source, selector, null, false);
        }

        #endregion

        #region Strongly-typed extension methods

        /// <summary>
        /// Sort a range of the list in place using a comparison.
        /// </summary>
        public static void Sort<T>(IList<T> list, int start, int count, Comparison<T> comparison)
        {
            // Both closures capture the list, so every comparison and swap goes through the list's
            // indexer at absolute positions.
            Compare compare = ((i, j) => comparison(list[i], list[j]));

            Swap swap = (i, j) =>
            {
                var t = list[i];
                list[i] = list[j];
                list[j] = t;
            };

            Sort(compare, swap, start, count);
        }

        public static void Sort<T>(IList<T> list, int start, int count, IComparer<T> comparer)
            => Sort(list, start, count, new Comparison<T>(comparer.Compare));

        public static void Sort<T>(IList<T> list, IComparer<T> comparer)
            => Sort(list, 0, list.Count, comparer);

        public static void Sort<T>(IList<T> list)
            => Sort(list, Comparer<T>.Default);

        public static void Sort<T>(IList<T> list, Comparison<T> comparison)
            => Sort(list, 0, list.Count, comparison);

        #endregion

        public Introsort(Compare compare, Swap swap) { _compare = compare; _swap = swap; }

        public static void Sort(Compare compare, Swap swap, int startIndex, int length)
        {
            if (length <= 1)
            {
                // Single-item or empty arrays do not require sorting!
                return;
            }
            if (length <= _insertionSortThreshhold)
            {
                // We already know it's greater than 1
                // Move the smallest item to the start so the insertion sort stops there
                for (int i = startIndex + length - 1; i > startIndex; --i)
                {
                    if (compare(i, startIndex) < 0)
                    {
                        swap(i, startIndex);
                    }
                }

                // Starts at offset 2 because the minimum already sits at startIndex, so offsets 0
                // and 1 are in order. The inner loop needs no lower bound: nothing compares less
                // than that minimum, so the walk stops at startIndex + 1 at the latest.
                for (int i = 2; i < length; ++i)
                {
                    for (var j = startIndex + i; compare(j, j - 1) < 0; --j)
                    {
                        swap(j, j - 1);
                    }
                }
                return;
            }
            // Create an instanced Introsort and continue as normal
            new Introsort(compare, swap)
                .Sort(startIndex, length);
        }

        /// <summary>
        /// Partitioning sorts only down to blocks of the insertion threshold size; the two loops at
        /// the end put every remaining item into place in one pass.
        /// </summary>
        public void Sort(int startIndex, int length)
        {
            if (length <= 1)
                return;

            // Inclusive index of the last item in the range.
            var right = (int)((uint)startIndex + (uint)length - 1);
            // depthLimit is twice floor(log2(length)), read from the exponent field of length as
            // an IEEE 754 double. Shift binds looser than subtraction, so the doubling applies
            // after removing the 1023 bias. For length 100 the exponent is 6, giving 12.
            if (length > _insertionSortThreshhold)
            {
                // Calculate how many ops we've allowed this algorithm to make before handing it a "worst case scenario"
                var depthLimit = (int)(BitConverter.DoubleToInt64Bits(length) >> 52 & 0x7FF) - 1023 << 1;

                if (length < _medianOfFiveThreshhold) {
                    InnerSortSmallPartition(depthLimit, startIndex, right);
                }
                else {
                    InnerSortLargePartition(depthLimit, startIndex, right);
                }
            }
            // After partitioning, every item in a later block is no smaller than every item in the
            // leftmost block, and that block is no longer than the threshold. So the overall
            // minimum lies in the first 27 positions, and moving it to startIndex makes it a
            // sentinel for the unbounded insertion loop below.
            for (int i = Math.Min(startIndex + _insertionSortThreshhold - 1, right); i > startIndex; i--)
            {
                if (_compare(i, startIndex) < 0) {
                    _swap(i, startIndex);
                }
            }
            for (int i = startIndex + 2; i <= right; i++)
            {
                for (var j = i; _compare(j, j - 1) < 0; j--)
                {
                    _swap(j, j - 1);
                }
            }
        }

        /// <summary>
        /// Loops on the greater side of each partition and recurses only on the lesser side.
        /// depthLimit is decremented on every pass, including loop passes, so the total
        /// partitioning depth stays bounded.
        /// </summary>
        private void InnerSortSmallPartition(int depthLimit, int left, int right)
        {
            for (; ; ) // loop blocks
            {
                var count = right - left + 1;
                if (count <= _insertionSortThreshhold) // Just so we know where our limit is
                {
                    // Ranges this small are left to the final insertion sort
                    return;
                }
                if (--depthLimit == 0) // Minus each time we recurse. If we've reached our limit...
                {
                    // ...just coalesce into a single REAL SORT (heapsort avoids worst case)
                    InnerHeapsort(left, count);
                    return;
                }
                // Five sample positions: left, mid minus a quarter, mid, mid plus a quarter, and
                // right. With left 0 and right 99, count is 100 and the samples are 0, 24, 49, 74
                // and 99.
                var quarter = count >> 2;
                var middle = left + right >> 1;
                var sampleBelow = middle - quarter;
                var sampleAbove = middle + quarter;
                // These seven compare-and-swap steps leave the median of the five samples at left,
                // where it serves as the pivot. For example, values 5,1,4,2,3 at positions sampleBelow,
                // middle, sampleAbove, right, left end with 3 at left.
                if (_compare(sampleBelow, middle) > 0) _swap(sampleBelow, middle); // 1 Compare, maybe swap
                if (_compare(sampleAbove, right) > 0) _swap(sampleAbove, right);
                if (_compare(sampleBelow, sampleAbove) > 0) _swap(sampleBelow, sampleAbove);
                if (_compare(middle, right) > 0) _swap(middle, right);
                if (_compare(middle, left) > 0) _swap(middle, left);
                if (_compare(left, sampleAbove) > 0) _swap(left, sampleAbove);
                if (_compare(middle, left) > 0) _swap(middle, left);
                // Three-way partition against the pivot at left. leftEqualEnd is the next slot for items
                // equal to the pivot on the left; it starts at left + 1 because the pivot itself
                // counts. rightEqualStart is the matching slot on the right, and lowScan and highScan are the scans
                // moving inward.
                var leftEqualEnd = left + 1;
                var lowScan = leftEqualEnd;
                var rightEqualStart = right;
                var highScan = rightEqualStart;
                for (; ; )
                {
                    while (lowScan <= highScan)
                    {
                        var cmp = _compare(lowScan, left);
                        if (cmp > 0)
                            break;
                        // Equal items are parked at the outer edges so they can later be moved
                        // into the middle and excluded from both recursive ranges.
                        if (cmp == 0)
                            _swap(leftEqualEnd++, lowScan);
                        ++lowScan;
                    }
                    while (highScan >= lowScan)
                    {
                        var cmp = _compare(highScan, left);
                        if (cmp < 0)
                            break;
                        if (cmp == 0)
                            _swap(rightEqualStart--, highScan);
                        --highScan;
                    }
                    if (lowScan > highScan)
                        break;
                    // lowScan holds an item greater than the pivot and highScan one that is less, so
                    // swapping them puts both on their proper side.
                    _swap(lowScan++, highScan--);
                }
                // leftEqualEnd passes right only when every item compared equal to the pivot; the whole
                // range is then sorted.
                if (leftEqualEnd <= right)
                {
                    // lessCount counts the items less than the pivot and leftEqualCount the left equal block,
                    // which is at least one because it includes the pivot. Swapping the shorter of
                    // the two lengths moves the equal block to sit just below lowScan.
                    var lessCount = lowScan - leftEqualEnd;
                    var leftEqualCount = leftEqualEnd - left;
                    var swapCount = (leftEqualCount < lessCount ? leftEqualCount : lessCount);
                    var swapIndex = left;
                    do
                    {
                        _swap(swapIndex++, --lowScan);
                        --swapCount;
                    } while (swapCount > 0);
                    InnerSortSmallPartition(depthLimit, left, left + lessCount - 1);
                    // greaterCount counts the items greater than the pivot and rightEqualCount the right equal
                    // block. The swaps move the greater items to the end of the range, with the
                    // equal items just before them.
                    var greaterCount = rightEqualStart - highScan;
                    var rightEqualCount = right - rightEqualStart;
                    swapCount = (rightEqualCount < greaterCount ? rightEqualCount : greaterCount);
                    swapIndex = right;
                    while (swapCount > 0)
                    {
                        _swap(swapIndex--, ++highScan);
                        --swapCount;
                    }
                    // Continues with only the greater items; the equal items between the two sides
                    // are already in their final place.
                    left = right - greaterCount + 1;
                    continue;
                }
                return;
            }
        }
        /// <summary>
        /// Used only for ranges of at least 60000 items, so it never needs the small-range check;
        /// any piece below that size is passed to InnerSortSmallPartition.
        /// </summary>
        private void InnerSortLargePartition(int depthLimit, int left, int right)
        {
            // See InnerSortSmallPartition.
            for (; ; ) // loop blocks!
            {
                var count = right - left + 1;
                if (--depthLimit == 0)
                {
                    InnerHeapsort(left, count);
                    return;
                }
                // Nine samples spaced an eighth apart. With left 0 and right 99999 they are 0,
                // 12499, 24999, 37499, 49999, 62499, 74999, 87499 and 99999.
                var eighth = count >> 3;
                var middle = left + right >> 1;
                var sampleBelow1 = middle - eighth;
                var sampleBelow2 = sampleBelow1 - eighth;
                var sampleAbove1 = middle + eighth;
                var sampleAbove2 = sampleAbove1 + eighth;
                var sampleBelow3 = sampleBelow2 - eighth;
                var sampleAbove3 = sampleAbove2 + eighth;
                // These nineteen compare-and-swap steps pick the pivot from the nine samples and
                // leave it at left; the partition below then proceeds exactly as in the small
                // version.
                if (_compare(sampleBelow3, sampleBelow2) > 0) _swap(sampleBelow3, sampleBelow2);
                if (_compare(left, sampleAbove1) > 0) _swap(left, sampleAbove1);
                if (_compare(sampleAbove3, right) > 0) _swap(sampleAbove3, right);
                if (_compare(middle, sampleBelow3) > 0) _swap(middle, sampleBelow3);
                if (_compare(sampleBelow1, left) > 0) _swap(sampleBelow1, left);
                if (_compare(sampleAbove2, sampleAbove3) > 0) _swap(sampleAbove2, sampleAbove3);
                if (_compare(sampleBelow3, sampleBelow2) > 0) _swap(sampleBelow3, sampleBelow2);
                if (_compare(left, sampleAbove1) > 0) _swap(left, sampleAbove1);
                if (_compare(sampleAbove3, right) > 0) _swap(sampleAbove3, right);
                if (_compare(middle, sampleBelow1) > 0) _swap(middle, sampleBelow1);
                if (_compare(sampleAbove1, right) > 0) _swap(sampleAbove1, right);
                if (_compare(left, sampleAbove3) > 0) _swap(left, sampleAbove3);
                if (_compare(sampleBelow1, sampleAbove2) > 0) _swap(sampleBelow1, sampleAbove2);
                if (_compare(sampleBelow3, left) > 0) _swap(sampleBelow3, left);
                if (_compare(sampleBelow2, sampleAbove1) > 0) _swap(sampleBelow2, sampleAbove1);
                if (_compare(left, sampleAbove3) > 0) _swap(left, sampleAbove3);
                if (_compare(left, sampleBelow2) > 0) _swap(left, sampleBelow2);
                if (_compare(sampleAbove2, left) > 0) _swap(sampleAbove2, left);
                if (_compare(left, sampleBelow2) > 0) _swap(left, sampleBelow2);
                var leftEqualEnd = left + 1;
                var lowScan = leftEqualEnd;
                var rightEqualStart = right;
                var highScan = rightEqualStart;
                for (; ; )
                {
                    while (lowScan <= highScan)
                    {
                        var cmp = _compare(lowScan, left);
                        if (cmp > 0)
                            break;
                        if (cmp == 0)
                            _swap(leftEqualEnd++, lowScan);
                        ++lowScan;
                    }
                    while (highScan >= lowScan)
                    {
                        var cmp = _compare(highScan, left);
                        if (cmp < 0)
                            break;
                        if (cmp == 0)
                            _swap(rightEqualStart--, highScan);
                        --highScan;
                    }
                    if (lowScan > highScan)
                        break;
                    _swap(lowScan++, highScan--);
                }
                if (leftEqualEnd <= right)
                {
                    var lessCount = lowScan - leftEqualEnd;
                    var leftEqualCount = leftEqualEnd - left;
                    var swapCount = (leftEqualCount < lessCount ? leftEqualCount : lessCount);
                    var swapIndex = left;
                    do
                    {
                        _swap(swapIndex++, --lowScan);
                        --swapCount;
                    } while (swapCount > 0);
                    // The lesser side is sorted recursively, by whichever routine suits its size.
                    if (lessCount < _medianOfFiveThreshhold)
                    {
                        InnerSortSmallPartition(depthLimit, left, left + lessCount - 1);
                    }
                    else
                    {
                        InnerSortLargePartition(depthLimit, left, left + lessCount - 1);
                    }
                    var greaterCount = rightEqualStart - highScan;
                    var rightEqualCount = right - rightEqualStart;
                    swapCount = (rightEqualCount < greaterCount ? rightEqualCount : greaterCount);
                    swapIndex = right;
                    while (swapCount > 0)
                    {
                        _swap(swapIndex--, ++highScan);
                        --swapCount;
                    }
                    // A greater side below the threshold is finished by the small routine;
                    // otherwise the loop goes on with the large routine.
                    if (greaterCount < _medianOfFiveThreshhold)
                    {
                        InnerSortSmallPartition(depthLimit, right - greaterCount + 1, right);
                        return;
                    }
                    left = right - greaterCount + 1;
                }
                else
                {
                    return;
                }
            }
        }
        
        /// <summary>
        /// Max-heapsort over startIndex .. startIndex + length - 1. Each step swaps the heap root,
        /// the largest item, to the end of the shrinking heap and then restores the heap from the
        /// root.
        /// </summary>
        private void InnerHeapsort(int startIndex, int length)
        {
            // Set the heap range
            _base = startIndex;
            _length = length;

            Heapify();

            while (_length > 1)
            {
                _length--;
                _swap(_base, _base + _length);
                SiftDown(0);
            }
        }

        private void Heapify()
        {
            // Bottom-up heap construction that starts from the last parent; for _length 10 that is
            // relative index 4.
            for (int i = _length / 2 - 1; i >= 0; --i) SiftDown(i);
        }

        private void SiftDown(int root)
        {
            // The children of relative index r are 2r + 1 and 2r + 2. Only positions below _length
            // belong to the heap, so sorted items already moved past the end are never touched.
            for (int child = root * 2 + 1; child < _length; child = root * 2 + 1)
            {
                int i = root;
                if (_compare(_base + i, _base + child) < 0) i = child;
                // The right child exists only when it is still below _length; the larger of parent
                // and children wins, and the loop stops once the parent is largest.
                if (child < _length - 1 && _compare(_base + i, _base + (child + 1)) < 0) i = child + 1;
                if (i == root) break;
                _swap(_base + i, _base + root);
                root = i;
            }
        }
    }
}
