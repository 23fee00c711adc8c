/*
 * Extension methods on times and tick counts.
 */
using System;
using System.Globalization;

namespace Obtarel.Extensions
{
  public static partial class DateTimeExt
  {
    /// <summary>
    /// The value rounded down to a whole multiple of the interval.
    /// </summary>
    public static long FloorToInterval(this long value, long interval) => value - value % interval;

    public static DateTime FloorToSecond(this DateTime time) => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);

    /// <summary>
    /// Days from the given UTC time until now.
    /// </summary>
    public static double DaysElapsed(this DateTime utcTime) => (TimeProvider.UtcNow - utcTime).TotalDays;

    public static string ToSortableString(this DateTime time, bool withMilliseconds = false) =>
      time.ToString(withMilliseconds ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// How long ago the UTC time was, in its largest whole unit, e.g. "3 hours ago".
    /// </summary>
    public static string TimeAgo(this DateTime utcTime) => (TimeProvider.UtcNow - utcTime).ToApproxDurationString() + " ago";
  }
}
