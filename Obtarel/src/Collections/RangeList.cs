/*
 * Builds lists of inclusive ranges one append at a time. When the new range or value touches the
 * last range (or the first range, for InsertFirst), the existing range is extended in place
 * instead of adding a new one. The list is then snapshotted as Range values. There are two
 * parallel versions, for uint and for long. Merging compares only the adjacent boundary, so
 * appends must arrive in ascending order, and overlaps or out-of-order inserts become separate
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Collections
{
    [CLSCompliant(false)]
    public class MutableRange
    {
        /// <summary>
        /// The fields are public and mutable so that the builder can widen a range that is already
        /// in its list.
        /// </summary>
        public uint Start;
        public uint End;
        
        public Range<uint> ToRange() => new Range<uint>(Start, End);
    }

    [CLSCompliant(false)]
    public class MutableRangeList
    {
        private readonly List<MutableRange> _list = new List<MutableRange>();

        public IEnumerable<MutableRange> Items => _list;

        /// <summary>
        /// Prepends a range, or extends the current first range backwards when the new range ends
        /// just before it. For example, first 5..9 plus 2..4 becomes 2..9.
        /// </summary>
        public void InsertFirst(Range<uint> range)
        {
            if (_list.Count > 0)
            {
                var first = _list[0];
                if (first.Start == range.End + 1)
                {
                    first.Start = range.Start;
                    return;
                }
            }

            _list.Insert(0, new MutableRange { Start = range.Start, End = range.End});
        }

        /// <summary>
        /// An unchecked cast turns a negative int into a large uint.
        /// </summary>
        public void Insert(int start, int end)
        {
            Insert((uint)start, (uint)end);
        }

        /// <summary>
        /// Appends a range, or extends the last range when start follows it directly. For example,
        /// last 1..3 plus (4, 6) becomes 1..6, while (8, 9) is added as a separate range.
        /// </summary>
        public void Insert(uint start, uint end)
        {
            int count = _list.Count;
            if (count > 0)
            {
                var last = _list[count - 1];
                if (last.End + 1 == start)
                {
                    last.End = end;
                    return;
                }
            }

            _list.Add(new MutableRange { Start = start, End = end});
        }

        public void Insert(int counter)
        {
            Insert((uint)counter);
        }
        
        /// <summary>
        /// Appends a single value. For example, last 1..3 plus 4 becomes 1..4, and any other value
        /// becomes a one-item range.
        /// </summary>
        public void Insert(uint counter)
        {
            int count = _list.Count;
            if (count > 0)
            {
                var last = _list[count - 1];
                if (last.End + 1 == counter)
                {
                    last.End = counter;
                    return;
                }
            }

            _list.Add(new MutableRange { Start = counter, End = counter});
        }

        /// <summary>
        /// Builds a new list of new Range values on each call, so inserts made later do not change
        /// a snapshot already returned.
        /// </summary>
        public List<Range<uint>> ToImmutableRangeList() => _list.Select(l => l.ToRange()).ToList();
    }
    
    /// <summary>
    /// The long counterpart of MutableRange. Its fields are likewise widened in place by
    /// MutableRangeListLong.
    /// </summary>
    public class MutableRangeLong
    {
        public long Start;
        public long End;
        
        public Range<long> ToRange() => new Range<long>(Start, End);
    }

    [CLSCompliant(false)]
    public class MutableRangeListLong
    {
        private readonly List<MutableRangeLong> _list = new List<MutableRangeLong>();

        public IEnumerable<MutableRangeLong> Items => _list;

        /// <summary>
        /// Follows the same front-merge rule as the uint list.
        /// </summary>
        public void InsertFirst(Range<long> range)
        {
            if (_list.Count > 0)
            {
                var first = _list[0];
                if (first.Start == range.End + 1)
                {
                    first.Start = range.Start;
                    return;
                }
            }

            _list.Insert(0, new MutableRangeLong { Start = range.Start, End = range.End});
        }

        /// <summary>
        /// Follows the same tail-merge rule as the uint list, in 64-bit arithmetic.
        /// </summary>
        public void Insert(long start, long end)
        {
            int count = _list.Count;
            if (count > 0)
            {
                var last = _list[count - 1];
                if (last.End + 1 == start)
                {
                    last.End = end;
                    return;
                }
            }

            _list.Add(new MutableRangeLong { Start = start, End = end});
        }

        /// <summary>
        /// The uint counter is widened to long, both for the comparison and for storage.
        /// </summary>
        public void Insert(uint counter)
        {
            int count = _list.Count;
            if (count > 0)
            {
                var last = _list[count - 1];
                if (last.End + 1 == counter)
                {
                    last.End = counter;
                    return;
                }
            }

            _list.Add(new MutableRangeLong { Start = counter, End = counter});
        }

        public List<Range<long>> ToImmutableRangeList() => _list.Select(l => l.ToRange()).ToList();
    }
}
