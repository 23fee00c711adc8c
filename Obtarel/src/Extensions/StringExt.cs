/*
 * Extension methods on strings and character sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    /// <summary>
    /// Compares ordinally, so culture settings cannot change the outcome: "a" with "/" gives "a/",
    /// while "a/" stays as it is, and an empty end always leaves the value unchanged.
    /// </summary>
    public static string EnsureEnd(this string value, string end) => value.EndsWith(end, StringComparison.Ordinal) ? value : value + end;

    public static string EnsureEnd(this string value, char end) => EnsureEnd(value, end.ToString());

    public static string ThrowIfNullOrEmpty(this string value, string name)
    {
      if (string.IsNullOrEmpty(value)) throw new ArgumentException("Value cannot be null or empty.", name);
      return value;
    }

    public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// "abcdef" with 3 gives "abc"; a text no longer than maxLength comes back as the same
    /// instance.
    /// </summary>
    public static string LimitLength(this string value, int maxLength) => value.Length <= maxLength ? value : value.Substring(0, maxLength);

    /// <summary>
    /// Math.Max keeps the cut length from going below zero, so "abcde" with 2 gives "abc" and a
    /// count larger than the text gives "".
    /// </summary>
    public static string RemoveCharactersFromEnd(this string value, int count) => value.Substring(0, Math.Max(0, value.Length - count));

    public static string RemoveControlCharacters(this string value) => new string(value.Where(c => !char.IsControl(c)).ToArray());

    public static bool IsLowercase(this char c) => char.IsLower(c);

    public static bool IsHexDigit(this char c) => Uri.IsHexDigit(c);

    public static string StringConcat<T>(this IEnumerable<T> items) => string.Concat(items);

    public static T ToEnum<T>(this string value, bool ignoreCase) where T : struct => (T)Enum.Parse(typeof(T), value, ignoreCase);

    /// <summary>
    /// The enum value whose name, as the given function gives it, is the text.
    /// </summary>
    public static T ToEnum<T>(this string value, Func<T, string> nameOf) where T : struct =>
      Enum.GetValues(typeof(T)).Cast<T>().First(v => nameOf(v) == value);
  }
}
