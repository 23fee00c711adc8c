/*
 * GetOrCreate with a ready value, kept when the key is new.
 */
using System.Collections.Concurrent;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static TValue GetOrCreate<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value) => dictionary.GetOrAdd(key, value);
  }
}
