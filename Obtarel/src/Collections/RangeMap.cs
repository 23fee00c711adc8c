/*
 * Status map over unsigned ranges: a sorted list of non-overlapping ranges, each with a status.
 * Setting a status over a range overwrites what was there, splitting the ranges it cuts, and joins
 * touching ranges that have the same status. Every change raises RangeChanged with the span it
 * touched. All calls are serialized by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Collections
{
  [CLSCompliant(false)]
  public class RangeMap<T> : IRangeMap<T>
  {
    private readonly List<IStatusRange<T>> _ranges = new List<IStatusRange<T>>();
    private readonly object _lock = new object();

    public RangeMap()
    {
    }

    public RangeMap(IEnumerable<IStatusRange<T>> ranges)
    {
      foreach (var range in ranges)
        Set(range.Range, range.Status);
    }

    public event EventHandler<EventArgs<Range<uint>>> RangeChanged;

    public bool ContainsItems
    {
      get { lock (_lock) return _ranges.Count > 0; }
    }

    /// <summary>
    /// From the first start to the last end, or null while the map is empty.
    /// </summary>
    public Range<uint> TotalMapRange
    {
      get
      {
        lock (_lock)
          return _ranges.Count == 0 ? null : new Range<uint>(_ranges[0].Range.Start, _ranges[_ranges.Count - 1].Range.End);
      }
    }

    public IIndexable<IStatusRange<T>> GetRangesImage()
    {
      lock (_lock)
        return _ranges.ToArray().AsIndexable();
    }

    public bool Clear()
    {
      var total = TotalMapRange;
      lock (_lock)
        _ranges.Clear();
      return Changed(total);
    }

    public bool ClearPartial(Predicate<IStatusRange<T>> match)
    {
      Range<uint> changed = null;
      lock (_lock)
      {
        foreach (var range in _ranges.Where(r => match(r)))
          changed = Span(changed, range.Range);
        _ranges.RemoveAll(match);
      }
      return Changed(changed);
    }

    public bool ClearPartial(Range<uint> range) => ClearPartial(range, _ => true);

    public bool ClearPartial(Range<uint> range, Func<IStatusRange<T>, bool> removePredicate)
    {
      bool removed;
      lock (_lock)
        removed = Cut(range, removePredicate);
      return removed && Changed(range);
    }

    public bool ChangeStatus(Range<uint> range, T status)
    {
      lock (_lock)
        Set(range, status);
      return Changed(range);
    }

    public void MergeRangesFrom(IRangeMapView<T> otherMapView)
    {
      foreach (var range in otherMapView.GetRangesImage())
        ChangeStatus(range.Range, range.Status);
    }

    public IStatusRange<T> FirstOrDefault(Func<IStatusRange<T>, bool> predicate)
    {
      lock (_lock)
        return _ranges.FirstOrDefault(predicate);
    }

    public IStatusRange<T> GetStatus(uint position)
    {
      lock (_lock)
        return _ranges.FirstOrDefault(r => r.Range.Contains(position));
    }

    public IStatusRange<T> FirstWithMax<Tresult>(Func<IStatusRange<T>, Tresult> projection)
        where Tresult : IComparable<Tresult>
    {
      lock (_lock)
      {
        IStatusRange<T> best = null;
        foreach (var range in _ranges)
        {
          if (best == null || projection(range).CompareTo(projection(best)) > 0)
            best = range;
        }
        return best;
      }
    }

    private void Set(Range<uint> range, T status)
    {
      Cut(range, _ => true);
      var comparer = EqualityComparer<T>.Default;
      uint start = range.Start, end = range.End;
      int index = _ranges.FindIndex(r => r.Range.Start > end);
      if (index < 0)
        index = _ranges.Count;
      // join the neighbours that touch the new range and have the same status
      if (index < _ranges.Count && end != uint.MaxValue && _ranges[index].Range.Start == end + 1 && comparer.Equals(_ranges[index].Status, status))
      {
        end = _ranges[index].Range.End;
        _ranges.RemoveAt(index);
      }
      if (index > 0 && start != 0 && _ranges[index - 1].Range.End == start - 1 && comparer.Equals(_ranges[index - 1].Status, status))
      {
        start = _ranges[index - 1].Range.Start;
        _ranges.RemoveAt(--index);
      }
      _ranges.Insert(index, new StatusRange<T>(new Range<uint>(start, end), status));
    }

    /// <summary>
    /// Removes the part of the matching ranges that lies inside range, keeping the parts outside.
    /// </summary>
    private bool Cut(Range<uint> range, Func<IStatusRange<T>, bool> predicate)
    {
      bool removed = false;
      for (int i = _ranges.Count - 1; i >= 0; i--)
      {
        var item = _ranges[i];
        var overlap = item.Range.IntersectWith(range);
        if (overlap == null || !predicate(item))
          continue;

        removed = true;
        _ranges.RemoveAt(i);
        if (overlap.End < item.Range.End)
          _ranges.Insert(i, new StatusRange<T>(new Range<uint>(overlap.End + 1, item.Range.End), item.Status));
        if (item.Range.Start < overlap.Start)
          _ranges.Insert(i, new StatusRange<T>(new Range<uint>(item.Range.Start, overlap.Start - 1), item.Status));
      }
      return removed;
    }

    private static Range<uint> Span(Range<uint> a, Range<uint> b) =>
      a == null ? b : new Range<uint>(Math.Min(a.Start, b.Start), Math.Max(a.End, b.End));

    private bool Changed(Range<uint> range)
    {
      if (range == null)
        return false;
      RangeChanged?.Invoke(this, new EventArgs<Range<uint>>(range));
      return true;
    }
  }
}
