/*
 * Watches all PMU data stores for connections that have stayed down, reporting each offline period
 * once and sending notifications only for PMUs that have campaigns. A ten-minute timer drives the
 * offline check, while a one-shot timer writes a daily summary of device states, skipped log
 * messages, thread counts and memory, and then re-arms itself for the next day. The per-PMU online
 * flags in the dictionary are what stop a PMU from being reported again on every tick until it
 * reconnects. Dispose stops both timers under a lock shared with the re-arm step and then writes
 * one last summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;
using Obtarel.Timers;
using Obtarel.Utilities.RateLimiting;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    class PmuSummaryAlerter : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PmuSummaryAlerter));

        private readonly IPdc _scheduler;

        // Timers
        private readonly Obtarel.Timers.Timer _pmuStatusCheckTimer = new Obtarel.Timers.Timer("PmuSummaryAlerter", TimeSpan.FromMinutes(10), Obtarel.Timers.ConcurrencyMode.SkipIfBusy);
        /// <summary>
        /// One-shot timer: its period is Infinite, so LogSummaryInfo must set each next run with
        /// Change.
        /// </summary>
        private readonly System.Threading.Timer _dailyTimer;

        /// <summary>
        /// Maps PMU id to the last state seen: true means online, false means already reported
        /// offline. A missing id counts like true, so the first offline report for a new PMU goes
        /// out.
        /// </summary>
        private readonly Dictionary<int, bool> _connectionStatuses = new Dictionary<int, bool>();

        /// <summary>
        /// Read by the timer callback's re-arm step; set only under _disposeLock together with
        /// disposing the timers.
        /// </summary>
        private volatile bool _disposed = false;
        private readonly object _disposeLock = new object();

        private readonly SystemDiagnostics _systemDiagnostics;

        public PmuSummaryAlerter(IPdc scheduler)
        {
            _scheduler = scheduler;

            // GetNextDueTime returns at least one minute, so the first daily run always fires
            // after construction has finished.
            _dailyTimer = new System.Threading.Timer(DailyLogSummaryInfo, null, GetNextDueTime(), Timeout.Infinite);
            _pmuStatusCheckTimer.Elapsed += (s, e) => CheckOfflinePmus();
            _pmuStatusCheckTimer.Start();
            _systemDiagnostics = new SystemDiagnostics(scheduler.RepoFactory);
        }


        /// <summary>
        /// Only stores connected within the last three days are checked, so PMUs that have been
        /// down longer drop out of the reports.
        /// </summary>
        public void CheckOfflinePmus()
        {
            var devices = _scheduler.DataStoreFactory.GetAllStores();

            var offlinePmus = new List<int>();
            foreach (var store in devices.Where(x => x.Statistics.TimeLastConnected.DaysElapsed() < 3))
            {
                var pmuId = store.PmuContext.PmuId;
                if (store.PmuContext.IsOnline() == false)
                {
                    var tm = store.Statistics.TimeLastDisconnected;
                    // A disconnect time older than the last connect time means this disconnect has
                    // not been stamped yet. It is stamped with now, so elapsed time reads about
                    // zero and the PMU can only be reported on a later tick.
                    if (tm < store.Statistics.TimeLastConnected)
                    {
                        tm = TimeProvider.UtcNow;
                        (store.Statistics as IPmuStatisticsInternal).TimeLastDisconnected = tm;
                    }
                    // 0.90 h is 54 minutes; with a ten-minute tick a PMU stamped at 12:00 is first
                    // reported at the first check at or after 12:54.
                    if (tm.HoursElapsed() >= 0.90) // offline for more than 54 minutes? 
                    {
                        bool wasJustOffline = true;
                        // Reports when the id is unknown or was last online, and sets the flag to
                        // false. Later ticks then skip it until an online pass sets it back to
                        // true.
                        if (!_connectionStatuses.TryGetValue(pmuId, out wasJustOffline) || wasJustOffline)
                        {
                            offlinePmus.Add(pmuId);
                            _connectionStatuses[store.PmuContext.PmuId] = false;
                        }
                    }
                }
                else
                {
                    _connectionStatuses[store.PmuContext.PmuId] = true;
                }
            }

            if (offlinePmus.Count > 0)
            {
                // Sorted so the logged list reads in ascending PMU order.
                offlinePmus.Sort();
                Log.Error("One or more PMUs have been offline (not communicating) for more than 1 hour: ", offlinePmus.Select(p => "PMU#" + p).StringJoin(", "));

                try
                {
                    if (SettingsHelper<Settings>.Current.Notifications.LinkOffline)
                    {
                        // Here we check how many have campaigns
                        using (var session = _scheduler.RepoFactory.OpenSession())
                        {
                            var now = TimeProvider.UtcNow;
                            // find them
                            var campaigns = session.GetRepo<ICampaignRepo>().GetCampaignsForPmus(offlinePmus, now, NotificationType.Offline);
                            // The list is narrowed to the distinct keys of the campaigns returned
                            // for these PMUs, so PMUs without an offline campaign get no
                            // notification.
                            offlinePmus = campaigns.Select(c => c.Key).Distinct().ToList();
                        }

                        if (offlinePmus.Count > 0)
                        {
                            offlinePmus.InsertionSort();

                            new AlarmNotifier(_scheduler.RepoFactory)
                                .Notify(AlarmType.Warning, NotificationType.Offline, offlinePmus, "LINK OFFLINE >1h");
                        }

                    }
                }
                catch (Exception ex)
                {
                    // A failing settings, campaign or notify step is only logged; the connection
                    // flags are already updated, so these PMUs are not retried until they come
                    // back online and drop again.
                    Log.Error(ex);
                }
            }
        }


        private long GetNextDueTime()
        {
            // Uses local time, so the summary follows the local day.
            var dt = TimeProvider.UtcNow.ToLocalTime();
            var today = dt.Date;
            double mins = (today.AddDays(1) - dt).TotalMinutes; // time remaining today
            // Example: at 23:00 local, 60 minutes remain, so 55 is used and the timer fires at
            // 23:55. At 23:55:30, 4.5 minutes remain, and -0.5 truncates to 0, which is below 1,
            // so a full 24 hours is used. That keeps later runs near 23:55.
            var dtmins = (long)(mins - 5);
            if (dtmins < 1) // still within the last five minutes, i.e. "tomorrow" is almost tomorrow
                dtmins = 24 * 60; // because (now,tomorrow) is < 5 minutes (our arbitrary limit)

            return dtmins * 60 * 1000; // time until next day (in 24 hours)
        }


        private void DailyLogSummaryInfo(object state)
        {
            LogSummaryInfo("DAILY SUMMARY");
            // The delayed SMTP appender is flushed right after the summary is logged, labelled
            // with the same reason.
            DelayedSendSmtpAppender.ForceFlush("DAILY SUMMARY");
        }


        /// <summary>
        /// The timer is one-shot, so it is re-armed here for the next day, also after a failed
        /// summary. The check under the lock keeps it from calling Change after Dispose has
        /// disposed it.
        /// </summary>
        private void LogSummaryInfo(string reason)
        {
            // Diagnostics run before the summary is built; a failure in either is logged and still
            // reaches the finally block that re-arms the timer.
            try
            {
                _systemDiagnostics.RunAllTests();

                string info = GetSummaryInfo(reason);
                Log.Info(info);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                lock (_disposeLock)
                {
                    if (!_disposed)
                        _dailyTimer.Change(GetNextDueTime(), Timeout.Infinite);
                }
            }
        }

        public string GetSummaryInfo(string reason)
        {
            var devices = _scheduler.DataStoreFactory.GetAllStores();

            var sbOnline = new StringBuilder();
            var sbOffline = new StringBuilder();
            int numOnlineDevices = 0;

            // Offline devices are listed only if they have disconnected at least once, so a device
            // that has never connected is left out.
            foreach (var store in devices)
            {
                var ctx = store.PmuContext;
                var stats = store.Statistics;
                if (ctx.IsOnline())
                {
                    ++numOnlineDevices;
                    sbOnline.AppendLine("- {0} ({1}), v{2}, online since {3:dddd, dd.MM. HH:mm:ss} UTC, disconnected {4} times"
                                           .FormatWith(PmuLog.GetPmuName(ctx.PmuId), ctx.Name, ctx.FwVersion, stats.TimeLastConnected,
                                                       stats.NumberOfTimesDisconnected));
                }
                else if (stats.NumberOfTimesDisconnected > 0)
                {
                    sbOffline.AppendLine("- {0} ({1}), v{2}, OFFLINE since {3:dddd, dd.MM. HH:mm:ss} UTC, disconnected {4} times"
                                            .FormatWith(PmuLog.GetPmuName(ctx.PmuId), ctx.Name, ctx.FwVersion,
                                                        stats.TimeLastDisconnected,
                                                        stats.NumberOfTimesDisconnected));
                }
            }

            var line = new StringBuilder();
            // The reason appears twice, once before the blank lines and again inside the banner.
            line.AppendLine(reason);
            line.AppendLine();
            line.AppendLine();
            line.AppendLine("=============================================================");
            line.AppendLine(reason);
            line.AppendLine("Summary for {0:dddd dd.MM.}:".FormatWith(DateTime.Today));
            line.AppendLine("=============================================================");
            line.AppendLine();
            if (sbOnline.Length > 0)
            {
                line.AppendLine("Online devices:");
                line.AppendLine(sbOnline.ToString());
            }

            if (sbOffline.Length > 0)
            {
                line.AppendLine("Offline devices:");
                line.AppendLine(sbOffline.ToString());
            }

            var all = RateLimiter.GetAll();
            var counters = new List<Tuple<string, ushort>>(4);
            foreach (var limiter in all)
            {
                if (limiter.NumberOfTimesSkipped != 0)
                {
                    counters.Add(Tuple.Create(limiter.Name, limiter.NumberOfTimesSkipped));
                    // Reading a count resets it, so each summary shows the messages skipped since
                    // the previous summary, including ones built on Dispose.
                    limiter.ResetSkippedCount();
                }
            }

            if (counters.Count > 0)
            {
                line.AppendLine("Skipped log messages:");
                foreach (var c in counters)
                {
                    line.AppendLine(string.Format("  - {0}: {1} times", c.Item1, c.Item2));
                }
            }

            var currentProcess = Process.GetCurrentProcess(); // In current process context
            var allThreads = ThreadManager.GetAllActiveThreads(true).Length; // Total count, all running threads in application
            // With no online device the ratio stays 0, so there is no division by zero.
            double threadsPerDevice = 0;
            if(numOnlineDevices > 0)
                threadsPerDevice = (allThreads - 6.0) / numOnlineDevices;
            line.AppendFormat(CultureInfo.InvariantCulture, "- Threads: {0} total, {1} monitored threads, ~{2:0.0} worker threads per device\r\n", currentProcess.Threads.Count, allThreads, threadsPerDevice);
            // Byte counts are divided by 1024*1024 to get megabytes.
            line.AppendFormat(CultureInfo.InvariantCulture, "- Memory: Private {0:#,##0} Mb, Working Set {1:#,##0} Mb, Peak Working Set {2:#,##0} Mb\r\n", currentProcess.PrivateMemorySize64 / (1024.0 * 1024.0), currentProcess.WorkingSet64 / (1024.0 * 1024.0), currentProcess.PeakWorkingSet64 / (1024.0 * 1024.0));
            line.AppendLine();
            return line.ToString();
        }

        public void Dispose()
        {
            // Disposal runs first, so the final LogSummaryInfo finds _disposed set and does not
            // re-arm the disposed timer.
            Dispose(true);
            LogSummaryInfo("LOGGER WAS STOPPED");
        }

        protected virtual void Dispose(bool disposing)
        {
            // The lock makes disposal run once and keeps it from interleaving with the timer's
            // re-arm in LogSummaryInfo.
            lock (_disposeLock)
            {
                if (_disposed)
                    return;
                _dailyTimer.Dispose();
                _pmuStatusCheckTimer.Dispose();
                _disposed = true;
            }
        }
    }
}
