/*
 * Values that carry their own key and can be compared for equality with one another.
 */
using System;

namespace Obtarel.Caching
{
  public interface IWithId<Tkey> : IEquatable<IWithId<Tkey>>
  {
    Tkey Id { get; }
  }
}
