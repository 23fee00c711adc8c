/*
 * Walks a range from its start with a step function: each value is the step applied to the one
 * before, up to the end (the end included when asked).
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class RangeIterator<T> : IEnumerable<T>
  {
    private static readonly Comparer<T> Order = Comparer<T>.Default;
    private readonly Range<T> _range;
    private readonly Func<T, T> _step;
    private readonly bool _includeEnd;

    public RangeIterator(Range<T> range, Func<T, T> step, bool includeEnd)
    {
      _range = range;
      _step = step;
      _includeEnd = includeEnd;
    }

    public IEnumerator<T> GetEnumerator()
    {
      for (var value = _range.Start; Order.Compare(value, _range.End) < 0 || _includeEnd && Order.Compare(value, _range.End) == 0; value = _step(value))
        yield return value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
