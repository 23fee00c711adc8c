/*
 * Extends the keyed store so that all stored values can be enumerated.
 */
using System.Collections.Generic;

namespace Obtarel.Caching
{
  public interface IEnumerableStore<Tkey, Tvalue> : IStore<Tkey, Tvalue>
      where Tkey : System.IEquatable<Tkey>
      where Tvalue : IWithId<Tkey>
  {
    IEnumerable<Tvalue> EnumerateItems();
  }
}
