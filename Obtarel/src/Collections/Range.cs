/*
 * Closed interval [Start, End]. The Move methods and Project return new ranges, and
 * IntersectWith returns null when the ranges do not overlap. Two ranges are equal when their
 * bounds are equal. The setters and the parameterless constructor let settings files hold ranges.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  [Serializable]
  public class Range<T> : IRange<T>, IEquatable<Range<T>>
  {
    private static readonly Comparer<T> Order = Comparer<T>.Default;

    public Range(T start, T end)
    {
      Start = start;
      End = end;
    }

    private Range()
    {
    }

    public T Start { get; set; }

    public T End { get; set; }

    public bool Contains(T value) => Order.Compare(Start, value) <= 0 && Order.Compare(value, End) <= 0;

    public Range<T> MoveStart(T newStart) => new Range<T>(newStart, End);

    public Range<T> MoveEnd(T newEnd) => new Range<T>(Start, newEnd);

    public Range<Tdest> Project<Tdest>(Func<T, Tdest> projection) => new Range<Tdest>(projection(Start), projection(End));

    public Range<T> IntersectWith(Range<T> other) => IntersectWith(other.Start, other.End);

    public Range<T> IntersectWith(T start, T end)
    {
      var newStart = Order.Compare(Start, start) >= 0 ? Start : start;
      var newEnd = Order.Compare(End, end) <= 0 ? End : end;
      if (Order.Compare(newStart, newEnd) > 0)
        return null;
      return new Range<T>(newStart, newEnd);
    }

    public bool Equals(Range<T> other) =>
      other != null && EqualityComparer<T>.Default.Equals(Start, other.Start) && EqualityComparer<T>.Default.Equals(End, other.End);

    public override bool Equals(object obj) => Equals(obj as Range<T>);

    public override int GetHashCode() => EqualityComparer<T>.Default.GetHashCode(Start) * 397 ^ EqualityComparer<T>.Default.GetHashCode(End);

    public override string ToString() => $"[{Start} - {End}]";
  }
}
