/*
 * Hexadecimal text of byte arrays, through the IIndexable form in Obtarel.Collections.
 */
using Obtarel.Collections;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    public static string ToHexString(this byte[] bytes) => bytes.AsIndexable().ToHexString();
  }
}
