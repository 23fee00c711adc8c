/*
 * Every eight hours a timer tick checks whether the UTC date is in the last two days of its month.
 * If it is, the tick asks SessionManager to make sure next month's database partitions exist for
 * each PMU that is still active. The parent Pdc supplies the pipelines, and each valid pipeline's
 * data store gives the PMU id, online state and capabilities. Measurement partitions are prepared
 * for every active PMU, and misc-data partitions only for PMUs with waveform or harmonic aggregate
 * support. Dispose sets a flag that later ticks check first, then disposes the timer.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Data.Configuration;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    internal class DbPrepareTimer : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("DbPrepareTimer");

        /// <summary>
        /// Because of the eight-hour period, several ticks fall inside the two-day window. Nothing
        /// here records that a month was already prepared, so each of those ticks repeats the whole
        /// job.
        /// </summary>
        private readonly Timer _timer = new Timer(nameof(DbPrepareTimer), TimeSpan.FromHours(8), ConcurrencyMode.SingleThreaded);
        private readonly IRepoFactory _repoFactory;
        private readonly Pdc _parent;

        private volatile bool _disposed;

        public DbPrepareTimer(IRepoFactory repoFactory, Pdc pdc)
        {
            _parent = pdc;
            _repoFactory = repoFactory;
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_disposed)
                return;

            try
            {
                // only run job on the 27th (or later) of the current month
                var now = TimeProvider.UtcNow;
                var today = now.Date;
                // This is a cheap early exit. Every month has at least 28 days, so its last two
                // days are always on or after the 27th, and this test never skips a day that the
                // month check below would accept.
                if (today.Day < 27)
                    return;

                // For example, on 30 January adding two days gives 1 February, a different month,
                // so the job runs; on 28 January it gives 30 January, and the tick returns. The
                // same value names the month whose partitions are prepared.
                var in48Hours = today.AddDays(2);
                if (in48Hours.Month == today.Month)
                    return;

                // OK we are within next 48 hours entering a new month.

                Log.Info("Preparing databases for next month...");

                var activePmuNumbers = new List<int>();
                var activePmuNumbersWithMisc = new List<int>();

                foreach (var pipeline in _parent.GetPipelineList())
                {
                    if (!pipeline.IsValid())
                        continue;

                    var store = pipeline.GetDataStore();
                    if (store == null)
                        continue;

                    var ctx = store.PmuContext;

                    if (!ctx.IsOnline() && store.Statistics.TimeLastDisconnected.DaysElapsed() > 5)
                        continue; // more than 5 days disconnected.

                    // either this device is online, or it has been disconnected for at most 5 days
                    activePmuNumbers.Add(ctx.PmuId);
                    if (ctx.Capabilities.SupportsWaveforms ||
                        ctx.Capabilities.Supports10minHarmonicAggregates ||
                        ctx.Capabilities.SupportsExtendedHarmonicAggregates)
                    {
                        activePmuNumbersWithMisc.Add(ctx.PmuId);
                    }
                }

                // used when debugging code:
                activePmuNumbers.Sort();
                activePmuNumbersWithMisc.Sort();

                Log.Info("Found {0} active PMUs: {1}".FormatWith(activePmuNumbers.Count, activePmuNumbers.StringJoin(",")));


                // Each PMU in either list adds a one-second pause, so the two loops block this
                // tick for at least as many seconds as there are entries in both lists together.
                foreach (var pmuId in activePmuNumbers)
                {
                    var pmuLog = new PmuLog(pmuId, Log);
                    using (new DebugStopwatch(s => pmuLog.Info(s), "Preparing meas db partition for next month: PMU#{0} - {1:MM-yyyy}".FormatWith(pmuId, in48Hours)))
                    {
                        SessionManager.Instance.EnsureMeasPartitionExists(pmuId, in48Hours);   
                    }

                    // 1 second between each creation of partition to avoid lock contention
                    System.Threading.Thread.Sleep(1000);
                }

                foreach (var pmuId in activePmuNumbersWithMisc)
                {
                    var pmuLog = new PmuLog(pmuId, Log);
                    using (new DebugStopwatch(s => pmuLog.Info(s), "Preparing misc data db partition for next month: PMU#{0} - {1:MM-yyyy}".FormatWith(pmuId, in48Hours)))
                    {
                        SessionManager.Instance.EnsureMiscDataPartitionExists(pmuId, in48Hours);   
                    }

                    // 1 second between each creation of partition to avoid lock contention
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Any exception abandons the remaining PMUs for this tick, and later ticks in the
                // window start over from the first PMU.
                Log.Error("Error while preloading db partitions: ", ex);
            }
        }

        #region dispose

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = true;

            if (disposing)
            {
                _timer.Dispose();
            }
        }

        #endregion
    }
}
