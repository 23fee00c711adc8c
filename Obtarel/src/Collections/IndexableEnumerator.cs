/*
 * Enumerates an int-indexed sequence by walking its indexer from 0 to Length - 1.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  /// <summary>
  /// Starts at -1 so the first MoveNext lands on index 0. Current is valid only after MoveNext
  /// returns true.
  /// </summary>
  public class IndexableEnumerator<T> : IEnumerator<T>
  {
    private readonly IIndexable<T> _source;
    private int _index = -1;

    public IndexableEnumerator(IIndexable<T> source)
    {
      _source = source;
    }

    public T Current => _source[_index];

    object IEnumerator.Current => Current;

    /// <summary>
    /// Length is read on every step, so a source that grows or shrinks during the walk changes
    /// where it stops.
    /// </summary>
    public bool MoveNext() => ++_index < _source.Length;

    public void Reset() => _index = -1;

    public void Dispose()
    {
    }
  }
}
