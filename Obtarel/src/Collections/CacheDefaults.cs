/*
 * Time spans shared by all Cache<K,V> instances.
 */
using System;

namespace Obtarel.Collections
{
  public static class Cache
  {
    /// <summary>
    /// As an extension span: an expired entry that may be kept is kept with no limit.
    /// </summary>
    public static readonly TimeSpan NeverExpires = TimeSpan.MaxValue;
  }
}
