/*
 * Derives minutes, hours and the last reset moment from a timer's SecondsElapsed.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Obtarel.Timers
{
    public static class IElapsedTimerViewExt
    {
        public static double MinutesElapsed(this IElapsedTimer timer) => timer.SecondsElapsed / 60;
        public static double HoursElapsed(this IElapsedTimer timer) => timer.SecondsElapsed / 3600;
        /// <summary>
        /// Returns DateTime.MinValue until the first reset; afterwards it subtracts the elapsed
        /// seconds from the current UTC time, so 90 elapsed seconds gives now minus 90 seconds.
        /// </summary>
        public static DateTime LastTimeReset(this IElapsedTimer timer) =>
            timer.WasResetAtLeastOnce switch
            {
                false => DateTime.MinValue,
                _ => TimeProvider.Current.UtcNow.AddSeconds(-timer.SecondsElapsed)
            };
    }
}
