/*
 * Set that several threads may add to and query at once.
 */
using System.Collections.Concurrent;

namespace Obtarel.Collections
{
  public class ConcurrentHashSet<T>
  {
    private readonly ConcurrentDictionary<T, byte> _items = new ConcurrentDictionary<T, byte>();

    public bool Add(T item) => _items.TryAdd(item, 0);

    public bool Contains(T item) => _items.ContainsKey(item);

    public bool Remove(T item) => _items.TryRemove(item, out _);
  }
}
