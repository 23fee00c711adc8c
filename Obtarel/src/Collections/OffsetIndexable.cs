/*
 * Window into another indexable sequence: index i reads source[offset + i]. Without a length the
 * window runs to the end of the source, as long as it was when the window was made.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class OffsetIndexable<T> : IIndexable<T>
  {
    private readonly IIndexable<T> _source;
    private readonly int _offset;
    private readonly int _length;

    public OffsetIndexable(IIndexable<T> source, int offset)
      : this(source, offset, source.Length - offset)
    {
    }

    public OffsetIndexable(IIndexable<T> source, int offset, int length)
    {
      if (offset < 0 || length < 0)
        throw new ArgumentOutOfRangeException(nameof(offset), "offset and length cannot be negative");

      // nested windows read the innermost source directly
      if (source is OffsetIndexable<T> other)
      {
        _source = other._source;
        _offset = other._offset + offset;
      }
      else
      {
        _source = source;
        _offset = offset;
      }
      _length = length;
    }

    public T this[int index]
    {
      get
      {
        if ((uint)index >= (uint)_length)
          throw new IndexOutOfRangeException();
        return _source[_offset + index];
      }
    }

    public int Length => _length;

    public IEnumerator<T> GetEnumerator() => new IndexableEnumerator<T>(this);

    IEnumerator IEnumerable.GetEnumerator() => new IndexableEnumerator<T>(this);
  }
}
