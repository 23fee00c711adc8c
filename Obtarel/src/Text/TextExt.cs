/*
 * Extension methods that keep text within ASCII.
 */
using System.Linq;

namespace Obtarel.Text
{
  public static partial class TextExt
  {
    /// <summary>
    /// The text with each character outside ASCII replaced by '?'.
    /// </summary>
    public static string EnsureAsciiOnly(this string value) => new string(value.Select(c => c < 128 ? c : '?').ToArray());
  }
}
