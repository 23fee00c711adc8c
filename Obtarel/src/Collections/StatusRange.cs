/*
 * An unsigned range paired with a status; equal to another status range when both the range and
 * the status are equal.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  [CLSCompliant(false)]
  public class StatusRange<T> : IStatusRange<T>
  {
    public StatusRange(Range<uint> range, T status)
    {
      Range = range;
      Status = status;
    }

    public Range<uint> Range { get; }

    public T Status { get; }

    public bool Equals(IStatusRange<T> other) =>
      other != null && Equals(Range, other.Range) && EqualityComparer<T>.Default.Equals(Status, other.Status);

    public override bool Equals(object obj) => Equals(obj as IStatusRange<T>);

    public override int GetHashCode() => (Range?.GetHashCode() ?? 0) * 397 ^ EqualityComparer<T>.Default.GetHashCode(Status);

    public override string ToString() => $"{Range}: {Status}";
  }
}
