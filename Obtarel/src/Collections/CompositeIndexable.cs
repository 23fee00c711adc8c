/*
 * Joins several indexable sequences into one, in the given order, without copying them. The
 * parts are read once when the view is made; their lengths are taken at each access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Collections
{
  public class CompositeIndexable<T> : IIndexable<T>
  {
    private readonly IIndexable<T>[] _parts;

    public CompositeIndexable(IEnumerable<IIndexable<T>> parts)
    {
      _parts = parts.ToArray();
    }

    public T this[int index]
    {
      get
      {
        if (index >= 0)
        {
          foreach (var part in _parts)
          {
            if (index < part.Length)
              return part[index];
            index -= part.Length;
          }
        }
        throw new IndexOutOfRangeException();
      }
    }

    public int Length => _parts.Sum(p => p.Length);

    public IEnumerator<T> GetEnumerator() => _parts.SelectMany(p => p).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
