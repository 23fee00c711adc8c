/*
 * Collapses runs of white space, e.g. in SQL written over several lines.
 */
using System.Text.RegularExpressions;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    public static string RemoveDuplicateWhiteSpace(this string value) => Regex.Replace(value, @"\s+", " ");
  }
}
