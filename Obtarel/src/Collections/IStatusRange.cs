/*
 * Pairs an unsigned range with a status and can be compared for equality with other status ranges.
 */
using System;

namespace Obtarel.Collections
{
  [CLSCompliant(false)]
  public interface IStatusRange<T> : IEquatable<IStatusRange<T>>
  {
    Range<uint> Range { get; }

    T Status { get; }
  }
}
