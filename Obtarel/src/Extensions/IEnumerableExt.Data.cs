/*
 * Emptiness test, and lookup with a default for read-only dictionaries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    /// <summary>
    /// A missing key yields default(TValue): null for references, zero for numbers.
    /// </summary>
    public static TValue GetOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key) =>
      dictionary.TryGetValue(key, out var value) ? value : default(TValue);
  }
}
