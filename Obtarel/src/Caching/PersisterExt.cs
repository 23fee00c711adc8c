/*
 * Counts of what a persister holds, for diagnostics.
 */
using System;
using System.Linq;

namespace Obtarel.Caching
{
  public static class PersisterExt
  {
    /// <summary>
    /// Enumerates the whole persistent source, so it costs as much as reading it.
    /// </summary>
    public static long GetNumberOfValues<K, V>(this IPersister<K, V> persister)
        where K : IEquatable<K>
        where V : class, IWithId<K>
      => persister.Enumerate().LongCount();
  }
}
