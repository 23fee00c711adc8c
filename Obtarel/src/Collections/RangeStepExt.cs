/*
 * The values of a range from its start to its end, a step apart.
 */
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public static partial class RangeExt
  {
    public static IEnumerable<long> Step(this Range<long> range, long step)
    {
      for (var value = range.Start; value <= range.End; value += step)
        yield return value;
    }
  }
}
