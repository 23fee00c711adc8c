/*
 * Thread-safe keyed cache with expiring entries. An entry expires expiration after it was stored;
 * GetOrAdd then reloads it, unless keepPreviousValue accepts the old value, in which case the old
 * value is kept for another expiration period, as long as it has not lived longer than expiration
 * plus extension. A value that invalidValue rejects is always reloaded. Enumerating the cache
 * gives the values currently held, expired or not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Collections
{
  public class Cache<K, V> : IEnumerable<V>
  {
    private readonly Dictionary<K, CacheItem> _items = new Dictionary<K, CacheItem>();
    private readonly object _lock = new object();

    public CacheItem this[K key]
    {
      set { lock (_lock) _items[key] = value; }
    }

    public IEnumerable<V> Values
    {
      get { lock (_lock) return _items.Values.Select(i => i.Value).ToList(); }
    }

    public V GetOrDefault(K key)
    {
      lock (_lock)
        return _items.TryGetValue(key, out var item) && !item.IsExpired(TimeProvider.UtcNow) ? item.Value : default(V);
    }

    public V GetOrAdd(K key, Func<K, V> valueProvider, TimeSpan expiration, TimeSpan? extension = null,
                      Func<V, bool> keepPreviousValue = null, Func<V, bool> invalidValue = null)
    {
      lock (_lock)
      {
        var now = TimeProvider.UtcNow;
        if (_items.TryGetValue(key, out var item) && (invalidValue == null || !invalidValue(item.Value)))
        {
          if (!item.IsExpired(now))
            return item.Value;
          if (keepPreviousValue != null && item.CanBeExtended(now) && keepPreviousValue(item.Value))
          {
            item.Renew(now);
            return item.Value;
          }
        }

        item = new CacheItem(expiration, extension ?? TimeSpan.Zero, valueProvider(key));
        _items[key] = item;
        return item.Value;
      }
    }

    public bool Remove(K key)
    {
      lock (_lock)
        return _items.Remove(key);
    }

    public IEnumerator<V> GetEnumerator() => Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public class CacheItem
    {
      private readonly TimeSpan _expiration;
      private readonly DateTime _created;
      private readonly DateTime _lastExtensionEnd;
      private DateTime _expires;

      public CacheItem(TimeSpan expiration, TimeSpan extension, V value)
      {
        _expiration = expiration;
        _created = TimeProvider.UtcNow;
        _expires = Add(_created, expiration);
        _lastExtensionEnd = Add(_expires, extension);
        Value = value;
      }

      public V Value { get; }

      internal bool IsExpired(DateTime now) => now >= _expires;

      internal bool CanBeExtended(DateTime now) => now < _lastExtensionEnd;

      internal void Renew(DateTime now) => _expires = Add(now, _expiration);

      private static DateTime Add(DateTime time, TimeSpan span) =>
        span >= DateTime.MaxValue - time ? DateTime.MaxValue : time + span;
    }
  }
}
