/*
 * Compares ranges by their bounds, for collections and LINQ calls that take a comparer.
 */
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class RangeEqualityComparer<T> : IEqualityComparer<Range<T>>
  {
    public bool Equals(Range<T> x, Range<T> y) => x == null ? y == null : x.Equals(y);

    public int GetHashCode(Range<T> obj) => obj?.GetHashCode() ?? 0;
  }
}
