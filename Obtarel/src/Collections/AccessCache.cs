/*
 * Bounded, thread-safe key/value cache that drops the least recently used entry when a new entry
 * would exceed its capacity.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class AccessCache<Tkey, Tvalue>
  {
    private readonly int _capacity;
    private readonly Dictionary<Tkey, LinkedListNode<KeyValuePair<Tkey, Tvalue>>> _map = new Dictionary<Tkey, LinkedListNode<KeyValuePair<Tkey, Tvalue>>>();
    private readonly LinkedList<KeyValuePair<Tkey, Tvalue>> _recent = new LinkedList<KeyValuePair<Tkey, Tvalue>>();
    private readonly object _lock = new object();

    public AccessCache(int capacity)
    {
      if (capacity < 1)
        throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be at least 1");
      _capacity = capacity;
    }

    public bool TryGetValue(Tkey key, out Tvalue value)
    {
      lock (_lock)
      {
        if (_map.TryGetValue(key, out var node))
        {
          _recent.Remove(node);
          _recent.AddFirst(node);
          value = node.Value.Value;
          return true;
        }
        value = default(Tvalue);
        return false;
      }
    }

    /// <summary>
    /// The factory runs under the cache lock, so a key is created only once.
    /// </summary>
    public Tvalue GetOrCreate(Tkey key, Func<Tkey, Tvalue> factory)
    {
      lock (_lock)
      {
        if (TryGetValue(key, out var value))
          return value;

        value = factory(key);
        if (_map.Count >= _capacity)
        {
          _map.Remove(_recent.Last.Value.Key);
          _recent.RemoveLast();
        }
        _map[key] = _recent.AddFirst(new KeyValuePair<Tkey, Tvalue>(key, value));
        return value;
      }
    }
  }
}
