/*
 * GetOrCreate with a factory that takes the key; a concurrent dictionary adds atomically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create) =>
      dictionary is ConcurrentDictionary<TKey, TValue> concurrent ? concurrent.GetOrAdd(key, create) : dictionary.GetOrCreate(key, () => create(key));
  }
}
