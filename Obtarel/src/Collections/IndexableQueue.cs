/*
 * First-in, first-out queue that can also be read by index: index 0 is the oldest item. It grows
 * as needed; the capacity given is only the initial size.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class IndexableQueue<T> : IIndexable<T>
  {
    /// <summary>
    /// Circular buffer: queue index i sits at (_head + i) % _items.Length, and the _count slots
    /// from _head hold the live items.
    /// </summary>
    private T[] _items;
    private int _head;
    private int _count;

    public IndexableQueue()
      : this(16)
    {
    }

    public IndexableQueue(int capacity)
    {
      // Math.Max keeps the array at least one slot long, so doubling in Enqueue never stays at
      // zero and the modulo never divides by zero.
      _items = new T[Math.Max(capacity, 1)];
    }

    public int Count => _count;

    public int Length => _count;

    public T this[int index]
    {
      get
      {
        // The unsigned cast rejects negative indexes and indexes past _count in one test.
        if ((uint)index >= (uint)_count)
          throw new IndexOutOfRangeException();
        return _items[(_head + index) % _items.Length];
      }
    }

    public void Enqueue(T item)
    {
      // When full, items are copied in queue order into an array twice the size, so the oldest
      // lands at 0 and _head resets. For example, capacity 4 with head 2 copies slots 2,3,0,1 into
      // 0..3.
      if (_count == _items.Length)
      {
        var grown = new T[_items.Length * 2];
        for (int i = 0; i < _count; i++)
          grown[i] = this[i];
        _items = grown;
        _head = 0;
      }
      _items[(_head + _count) % _items.Length] = item;
      _count++;
    }

    public T Dequeue()
    {
      var item = Peek();
      // Empties the slot so the buffer no longer holds the removed item. Peek has already thrown
      // on an empty queue before anything changes.
      _items[_head] = default(T);
      _head = (_head + 1) % _items.Length;
      _count--;
      return item;
    }

    public T Peek()
    {
      if (_count == 0)
        throw new InvalidOperationException("Queue is empty");
      return _items[_head];
    }

    public void Clear()
    {
      Array.Clear(_items, 0, _items.Length);
      _head = 0;
      _count = 0;
    }

    public IEnumerator<T> GetEnumerator() => new IndexableEnumerator<T>(this);

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
