/*
 * ASCII views of strings and byte arrays, through the IIndexable forms in Obtarel.Collections.
 */
using Obtarel.Collections;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    public static string ToAsciiSanitizedString(this string value) => value.ToCharArray().AsIndexable().ToAsciiSanitizedString();

    public static string ToAsciiString(this byte[] bytes) => bytes.AsIndexable().ToAsciiString();
  }
}
