/*
 * Reads a raw structure from the start of a byte view; see RawSerializer.
 */
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  public static class RawSerializerExt
  {
    public static T Deserialize<T>(this IIndexable<byte> source) => RawSerializer.Deserialize<T>(source);
  }
}
