/*
 * A shared pool of byte segments of one size, one pool per size. Pop hands out a returned segment
 * if there is one, or else a new one; Push returns a segment for reuse.
 */
using System;
using System.Collections.Concurrent;

namespace Obtarel.Pooling
{
  public class BufferSegmentPool
  {
    private static readonly ConcurrentDictionary<int, BufferSegmentPool> _instances = new ConcurrentDictionary<int, BufferSegmentPool>();

    private readonly ConcurrentBag<ArraySegment<byte>> _segments = new ConcurrentBag<ArraySegment<byte>>();
    private readonly int _segmentSize;

    private BufferSegmentPool(int segmentSize)
    {
      _segmentSize = segmentSize;
    }

    public static BufferSegmentPool GetInstance(int segmentSize) => _instances.GetOrAdd(segmentSize, size => new BufferSegmentPool(size));

    public ArraySegment<byte> Pop()
    {
      return _segments.TryTake(out var segment) ? segment : new ArraySegment<byte>(new byte[_segmentSize]);
    }

    public void Push(ArraySegment<byte> segment)
    {
      _segments.Add(segment);
    }
  }
}
