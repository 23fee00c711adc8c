/*
 * Read-only sequence indexed by int, with a length, that can also be enumerated.
 */
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public interface IIndexable<T> : IEnumerable<T>
  {
    T this[int index] { get; }
    int Length { get; }
  }
}
