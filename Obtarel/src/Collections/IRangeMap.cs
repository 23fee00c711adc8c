/*
 * Mutable status map over unsigned ranges: it clears all or part of the map, sets a status across
 * a range, merges ranges from another view, and looks up a range by position, predicate or largest
 * projected value.
 */
using System;

namespace Obtarel.Collections
{
  [CLSCompliant(false)]
  public interface IRangeMap<Tstatus> : IRangeMapView<Tstatus>
  {
    bool Clear();

    bool ClearPartial(Predicate<IStatusRange<Tstatus>> match);

    bool ClearPartial(Range<uint> range);

    bool ClearPartial(Range<uint> range, Func<IStatusRange<Tstatus>, bool> removePredicate);

    bool ChangeStatus(Range<uint> range, Tstatus status);

    void MergeRangesFrom(IRangeMapView<Tstatus> otherMapView);

    IStatusRange<Tstatus> FirstOrDefault(Func<IStatusRange<Tstatus>, bool> predicate);

    IStatusRange<Tstatus> GetStatus(uint position);

    IStatusRange<Tstatus> FirstWithMax<Tresult>(Func<IStatusRange<Tstatus>, Tresult> projection)
            where Tresult : IComparable<Tresult>;
  }
}
