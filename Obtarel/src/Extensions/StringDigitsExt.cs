/*
 * Character tests on strings and single characters.
 */
namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    /// <summary>
    /// True for a non-empty string of the digits 0 to 9 only.
    /// </summary>
    public static bool IsAllNumbers(this string value)
    {
      if (string.IsNullOrEmpty(value))
        return false;
      foreach (var c in value)
      {
        if (!CharExtensions.IsDigit(c))
          return false;
      }
      return true;
    }
  }

  public static class CharExtensions
  {
    /// <summary>
    /// The ASCII digits 0 to 9 only, unlike char.IsDigit, which accepts other scripts too.
    /// </summary>
    public static bool IsDigit(this char c) => c >= '0' && c <= '9';
  }
}
