/*
 * A cache entry keyed by Id whose value is read through a callback.
 */
using System;

namespace Obtarel.Caching
{
  public interface ICacheItem<K, V>
      where K : IEquatable<K>
      where V : class, IWithId<K>
  {
    K Id { get; }

    void AtomicReadValue(Action<V> readfn, object parent);
  }
}
