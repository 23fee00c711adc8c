/*
 * Moves keyed cache values to and from a persistent source. Values are read back as plain values
 * but saved as borrowed cache items, one at a time or as a batch, and the persister must be
 * disposed when done.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Caching
{
  public interface IPersister<K, V> : IDisposable
      where K : IEquatable<K>
      where V : class, IWithId<K>
  {
    /// <summary>
    /// Tries to load an item identified by key.
    /// </summary>
    /// <returns>Item loaded from persister at key. If the item does not exists, this method will not throw but rather return null.</returns>
    V Load(K key);

    /// <summary>
    /// Enumerates all item from the persistent source.
    /// </summary>
    IEnumerable<V> Enumerate();

    /// <summary>
    /// Saves the input value to the persistent source.
    /// </summary>
    void Save(BorrowedCacheItem<K, V> value);

    void Save(IEnumerable<BorrowedCacheItem<K, V>> values);
  }
}
