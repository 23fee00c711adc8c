/*
 * Time passed since a UTC time, in minutes or hours, and a UTC time as Unix seconds.
 */
using System;

namespace Obtarel.Extensions
{
  public static partial class DateTimeExt
  {
    public static double MinutesElapsed(this DateTime utcTime) => (TimeProvider.UtcNow - utcTime).TotalMinutes;

    public static double HoursElapsed(this DateTime utcTime) => (TimeProvider.UtcNow - utcTime).TotalHours;

    public static uint DateTimeUTCToUnixTimeNoMs(this DateTime utcTime) => UnixTimeTag.DateTimeUTCToUnixTimeNoMs(utcTime);
  }
}
