/*
 * Static helpers for Range<T>: a factory that infers the type, the length of a tick range in
 * steps, and operations on lists of ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Collections
{
  public static class Range
  {
    public static Range<T> Create<T>(T start, T end) => new Range<T>(start, end);

    /// <summary>
    /// Number of steps between Start and End: 0 to 100 with step 10 gives 10.
    /// </summary>
    public static double Duration(this Range<long> range, long step) => (range.End - range.Start) / (double)step;

    /// <summary>
    /// Takes the counters of toRemove out of the ranges of the list, splitting a range that
    /// toRemove cuts in two: [1..10] less [4..6] leaves [1..3] and [7..10].
    /// </summary>
    [CLSCompliant(false)]
    public static void RemovePartial(this List<Range<uint>> ranges, Range<uint> toRemove)
    {
      for (int i = ranges.Count - 1; i >= 0; i--)
      {
        var range = ranges[i];
        var overlap = range.IntersectWith(toRemove);
        if (overlap == null)
          continue;

        ranges.RemoveAt(i);
        if (overlap.End < range.End)
          ranges.Insert(i, new Range<uint>(overlap.End + 1, range.End));
        if (range.Start < overlap.Start)
          ranges.Insert(i, new Range<uint>(range.Start, overlap.Start - 1));
      }
    }

    /// <summary>
    /// Adds range to the list, joined with every range of the list that overlaps it, and keeps
    /// the list ordered by start.
    /// </summary>
    public static void Merge<T>(this List<Range<T>> ranges, Range<T> range)
    {
      var order = Comparer<T>.Default;
      T start = range.Start, end = range.End;
      foreach (var other in ranges.Where(r => r.IntersectWith(range) != null).ToList())
      {
        if (order.Compare(other.Start, start) < 0)
          start = other.Start;
        if (order.Compare(other.End, end) > 0)
          end = other.End;
        ranges.Remove(other);
      }
      int index = ranges.FindIndex(r => order.Compare(r.Start, start) > 0);
      ranges.Insert(index < 0 ? ranges.Count : index, new Range<T>(start, end));
    }
  }
}
