/*
 * Stand-in for the Pfz library (not served): a thread-safe dictionary over ConcurrentDictionary
 * with the members WriteBehindCache calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Pfz.Collections
{
  public class ThreadSafeDictionary<TKey, TValue>
  {
    private readonly ConcurrentDictionary<TKey, TValue> _items;

    public ThreadSafeDictionary()
    {
      _items = new ConcurrentDictionary<TKey, TValue>();
    }

    public ThreadSafeDictionary(int capacity)
    {
      _items = new ConcurrentDictionary<TKey, TValue>(Environment.ProcessorCount, capacity);
    }

    public int Count => _items.Count;

    public ICollection<TValue> Values => _items.Values;

    public TValue this[TKey key]
    {
      get => _items[key];
      set => _items[key] = value;
    }

    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

    public bool Remove(TKey key) => _items.TryRemove(key, out _);

    /// <summary>
    /// Returns the value held for the key, or creates one; when two threads create at once, only
    /// the value stored first is kept and returned to both.
    /// </summary>
    public TValue GetOrCreateDiscardableValue(TKey key, Func<TKey, TValue> createValue)
    {
      return _items.GetOrAdd(key, createValue);
    }
  }
}
