/*
 * Sets a status over a range where it ranks at least as high as the status already there: parts
 * of the range that hold a status the comparison ranks higher keep it. Also finds the last range
 * that matches.
 */
using System;
using System.Linq;

namespace Obtarel.Collections
{
  public static class RangeMapCompareExt
  {
    public static bool ChangeStatus<T>(this IRangeMap<T> map, Range<uint> range, T status, Comparison<T> compare)
    {
      var kept = map.GetRangesImage()
        .Where(r => r.Range.Start <= range.End && r.Range.End >= range.Start && compare(r.Status, status) > 0)
        .Select(r => r.GetPartial(range))
        .ToList();
      var changed = map.ChangeStatus(range, status);
      foreach (var part in kept)
        map.ChangeStatus(part.Range, part.Status);
      return changed;
    }

    public static IStatusRange<T> LastOrDefault<T>(this IRangeMapView<T> map, Func<IStatusRange<T>, bool> predicate) =>
      map.GetRangesImage().LastOrDefault(predicate);
  }
}
