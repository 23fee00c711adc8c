/*
 * General extension methods on objects, strings, numbers, sequences, ticks and threads that the
 * whole suite calls from any Obtarel namespace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Obtarel
{
  public static partial class ObjectExt
  {
    public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

    public static string FormatInvariant(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    public static T ThrowIfNull<T>(this T value, string name = null)
    {
      if (value == null) throw new ArgumentNullException(name);
      return value;
    }

    /// <summary>
    /// The text itself, or the fallback when it is null or empty.
    /// </summary>
    public static string Coalesce(this string value, string fallback = "") => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// The selected member of the value, or the fallback when the value is null.
    /// </summary>
    public static TResult Coalesce<T, TResult>(this T value, Func<T, TResult> selector, TResult fallback = default) =>
      value == null ? fallback : selector(value);

    public static bool IsNaNOrInfinite(this double value) => double.IsNaN(value) || double.IsInfinity(value);

    public static bool IsNaNOrInfinite(this float value) => float.IsNaN(value) || float.IsInfinity(value);

    public static double CoalesceNaN(this double value, double fallback = 0) => double.IsNaN(value) ? fallback : value;

    public static float CoalesceNaN(this float value, float fallback = 0) => float.IsNaN(value) ? fallback : value;

    public static byte[] ToAsciiArray(this string value) => Encoding.ASCII.GetBytes(value);

    public static IEnumerable<T> AsSingleEnumerable<T>(this T item) => new[] { item };

    public static IEnumerable<T> Yield<T>(this T item) => new[] { item };

    public static bool IsNullOrDefault<T>(this T value) => EqualityComparer<T>.Default.Equals(value, default);

    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    /// <summary>
    /// The value's text, or "null" for a null value.
    /// </summary>
    public static string ToStringSafe(this object value) => value?.ToString() ?? "null";

    public static string ToStringInvariant<T>(this T value, string format = null) where T : IFormattable =>
      value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// The value brought into the range [min, max].
    /// </summary>
    public static T LimitTo<T>(this T value, T min, T max) where T : IComparable<T>
    {
      if (value.CompareTo(min) < 0) return min;
      if (value.CompareTo(max) > 0) return max;
      return value;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException with the message when the value lies outside [min, max].
    /// </summary>
    public static T ThrowIfOutOfRange<T>(this T value, string message, T min, T max) where T : IComparable<T>
    {
      if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0) throw new ArgumentOutOfRangeException(nameof(value), value, message);
      return value;
    }

    public static string StringJoin<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

    public static string StringJoin<T>(this IEnumerable<T> items, char separator) => string.Join(separator.ToString(), items);

    public static DateTime ToDateTimeUtc(this long ticks) => new DateTime(ticks, DateTimeKind.Utc);

    /// <summary>
    /// The time as "yyyy-MM-dd HH:mm:ss", with ".fff" milliseconds when asked.
    /// </summary>
    public static string ToSortableUTCString(this DateTime time, bool withMilliseconds = false) =>
      time.ToString(withMilliseconds ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The time as "yyyy-MM-dd HH:mm:ss.fff", for log lines.
    /// </summary>
    public static string AsDTString(this DateTime time) => time.ToSortableUTCString(true);

    public static string AsDTString(this long ticks) => ticks.ToDateTimeUtc().AsDTString();

    /// <summary>
    /// Seconds from the given UTC time until now.
    /// </summary>
    public static double SecondsElapsed(this DateTime utcTime) => (TimeProvider.UtcNow - utcTime).TotalSeconds;

    /// <summary>
    /// Waits for the thread to end; true when it ended in time or never ran.
    /// </summary>
    public static bool JoinSafe(this Thread thread, int millisecondsTimeout) =>
      thread == null || !thread.IsAlive || thread.Join(millisecondsTimeout);
  }
}
