/*
 * Extension methods on comparable values.
 */
using System;

namespace Obtarel.Extensions
{
  public static partial class ComparableExt
  {
    public static T NotLessThan<T>(this T value, T min) where T : IComparable<T> => value.CompareTo(min) < 0 ? min : value;

    /// <summary>
    /// True when the value lies in [min, max], both ends included.
    /// </summary>
    public static bool IsBetween<T>(this T value, T min, T max) where T : IComparable<T> => value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
  }
}
