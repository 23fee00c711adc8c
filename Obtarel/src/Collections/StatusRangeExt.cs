/*
 * The part of a status range that lies inside another range.
 */
using System;

namespace Obtarel.Collections
{
  public static class StatusRangeExt
  {
    /// <summary>
    /// The overlap with the same status, or null when the two do not overlap.
    /// </summary>
    public static IStatusRange<T> GetPartial<T>(this IStatusRange<T> statusRange, Range<uint> range)
    {
      var start = Math.Max(statusRange.Range.Start, range.Start);
      var end = Math.Min(statusRange.Range.End, range.End);
      return start > end ? null : new StatusRange<T>(new Range<uint>(start, end), statusRange.Status);
    }
  }
}
