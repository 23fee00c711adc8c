/*
 * Extension methods on time spans and the numbers they are made from.
 */
using System;

namespace Obtarel.Extensions
{
  public static partial class TimeSpanExt
  {
    public static TimeSpan Seconds(this double seconds) => TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// The duration as "[d.]hh:mm:ss", with ".fff" milliseconds when asked.
    /// </summary>
    public static string ToDurationString(this TimeSpan span, bool withMilliseconds = false) =>
      (span.Days != 0 ? span.Days + "." : "") + span.ToString(withMilliseconds ? @"hh\:mm\:ss\.fff" : @"hh\:mm\:ss");

    /// <summary>
    /// The duration in its largest whole unit, e.g. "3 hours" or "45 seconds".
    /// </summary>
    public static string ToApproxDurationString(this TimeSpan span)
    {
      if (Math.Abs(span.TotalDays) >= 1) return (int)span.TotalDays + " days";
      if (Math.Abs(span.TotalHours) >= 1) return (int)span.TotalHours + " hours";
      if (Math.Abs(span.TotalMinutes) >= 1) return (int)span.TotalMinutes + " minutes";
      return (int)span.TotalSeconds + " seconds";
    }
  }
}
