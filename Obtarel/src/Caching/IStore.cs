/*
 * Keyed store of values that carry their own id; values are put in singly or in batches and
 * fetched by key.
 */
using System.Collections.Generic;

namespace Obtarel.Caching
{
  /// <summary>
  /// A basic store where once an item is put in it cannot be changed
  /// </summary>
  public interface IStore<Tkey, Tvalue> : IStore
      where Tkey : System.IEquatable<Tkey>
      where Tvalue : IWithId<Tkey>
  {
    Tvalue Get(Tkey key);

    void Put(Tvalue value);

    void Put(IEnumerable<Tvalue> values);
  }
}
