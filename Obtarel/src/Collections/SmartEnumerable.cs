/*
 * Wraps a sequence so that each item comes with its index and whether it is the first or the
 * last one.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class SmartEnumerable<T> : IEnumerable<SmartEnumerable<T>.Entry>
  {
    private readonly IEnumerable<T> _source;

    public SmartEnumerable(IEnumerable<T> source)
    {
      _source = source;
    }

    public IEnumerator<Entry> GetEnumerator()
    {
      using (var enumerator = _source.GetEnumerator())
      {
        // An empty source yields nothing, so every entry carries a real value and Current is never
        // read before a successful MoveNext.
        if (!enumerator.MoveNext())
          yield break;

        int index = 0;
        bool isFirst = true;
        bool isLast = false;
        while (!isLast)
        {
          T current = enumerator.Current;
          // Looks one item ahead, so the next MoveNext decides IsLast before the current item is
          // yielded. With items a, b, c the entries are a (first, index 0), b (index 1) and c
          // (last, index 2). A single item is both first and last.
          isLast = !enumerator.MoveNext();
          yield return new Entry(isFirst, isLast, current, index++);
          isFirst = false;
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public class Entry
    {
      public Entry(bool isFirst, bool isLast, T value, int index)
      {
        IsFirst = isFirst;
        IsLast = isLast;
        Value = value;
        Index = index;
      }

      public T Value { get; }

      public bool IsFirst { get; }

      public bool IsLast { get; }

      public int Index { get; }
    }
  }
}
