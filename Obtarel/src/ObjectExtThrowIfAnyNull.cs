/*
 * Argument checks on several values at once.
 */
using System;

namespace Obtarel
{
  public static partial class ObjectExt
  {
    /// <summary>
    /// Throws when any of the values is null, naming its position.
    /// </summary>
    public static void ThrowIfNull(params object[] values)
    {
      for (var i = 0; i < values.Length; i++)
        if (values[i] == null) throw new ArgumentNullException("value #" + i);
    }
  }
}
