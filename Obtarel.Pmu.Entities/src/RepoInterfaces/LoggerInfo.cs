/*
 * Records the outcome of a save: the saved items, a success flag, any exception and timing. The
 * extension turns elapsed time and item count into a rate.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public class LoggerInfo<T> : ILoggerInfo<T>
    {
        public string Description { get; set; }
        public IList<T> SavedItems { get; set; }
        public bool Success { get; set; }
        public Exception Exception { get; set; }
        public double TimeElapsedMs { get; set; }
        public double AveragePer250ms { get; set; }

        public override string ToString()
        {
            return Description ?? base.ToString();
        }
    }

    public static class LoggerInfoExt
    {
        public static double ItemsPerSec<T>(this ILoggerInfo<T> info)
        {
            // For example, 500 ms for 250 items gives 2 ms each, which is 500 items per second.
            // With no items and positive elapsed time, the double division gives infinity and the
            // rate comes out as 0.
            var timePerEntry = info.TimeElapsedMs / info.SavedItems.Count;
            return 1000.0 / timePerEntry;
        }
    }
}
