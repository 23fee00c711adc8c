/*
 * Same as the indexable sequence, but indexed and sized with long values.
 */
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public interface ILargeIndexable<T> : IEnumerable<T>
  {
    T this[long index] { get; }
    long Length { get; }
  }
}
