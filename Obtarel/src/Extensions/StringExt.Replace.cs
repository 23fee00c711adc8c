using System.Text.RegularExpressions;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    /// <summary>
    /// Replaces every occurrence of oldValue, in any letter case, by newValue taken literally.
    /// </summary>
    public static string ReplaceCaseInsensitive(this string text, string oldValue, string newValue) =>
      Regex.Replace(text, Regex.Escape(oldValue), (newValue ?? string.Empty).Replace("$", "$$"), RegexOptions.IgnoreCase);
  }
}
