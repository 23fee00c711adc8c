/*
 * Adds Update: the function gets the value stored under the key and returns the value that
 * replaces it.
 */
using System;

namespace Obtarel.Caching
{
  /// <summary>
  /// Provide a mean to update atomically but without any concurrency mechanism an item under a lock
  /// </summary>
  public interface IUpdateableStore<Tkey, Tvalue> : IStore<Tkey, Tvalue>
      where Tkey : IEquatable<Tkey>
      where Tvalue : IWithId<Tkey>
  {
    void Update(Tkey key, Func<Tvalue, Tvalue> updatefn);
  }
}
