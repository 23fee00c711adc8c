/*
 * Read-only map of statuses over unsigned ranges, giving a snapshot of its ranges and change
 * notifications.
 */
using System;

namespace Obtarel.Collections
{
  [CLSCompliant(false)]
  public interface IRangeMapView<T>
  {
    bool ContainsItems { get; }

    Range<uint> TotalMapRange { get; }

    IIndexable<IStatusRange<T>> GetRangesImage();

    event EventHandler<EventArgs<Range<uint>>> RangeChanged;
  }
}
