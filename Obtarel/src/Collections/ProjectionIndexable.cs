/*
 * Indexable view that applies a projection to each item of the source when it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class ProjectionIndexable<T, Tdest> : IIndexable<Tdest>
  {
    private readonly IIndexable<T> _source;
    private readonly Func<T, Tdest> _projection;

    public ProjectionIndexable(IIndexable<T> source, Func<T, Tdest> projection)
    {
      _source = source;
      _projection = projection;
    }

    public Tdest this[int index] => _projection(_source[index]);

    public int Length => _source.Length;

    public IEnumerator<Tdest> GetEnumerator() => new IndexableEnumerator<Tdest>(this);

    IEnumerator IEnumerable.GetEnumerator() => new IndexableEnumerator<Tdest>(this);
  }
}
