/*
 * Enumerates a long-indexed sequence by walking its indexer from 0 to Length - 1.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class LargeIndexableEnumerator<T> : IEnumerator<T>
  {
    private readonly ILargeIndexable<T> _source;
    /// <summary>
    /// A long index lets sources longer than int.MaxValue be walked. It starts at -1 so the first
    /// MoveNext moves to 0.
    /// </summary>
    private long _index = -1;

    public LargeIndexableEnumerator(ILargeIndexable<T> source)
    {
      _source = source;
    }

    public T Current => _source[_index];

    object IEnumerator.Current => Current;

    /// <summary>
    /// Length is read on every step, so the walk follows the source's current length. Current is
    /// valid only after this returns true.
    /// </summary>
    public bool MoveNext() => ++_index < _source.Length;

    public void Reset() => _index = -1;

    public void Dispose()
    {
    }
  }
}
