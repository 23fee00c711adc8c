/*
 * Runs a set of database analyzers, each over a time window that trails the current time by its
 * own delay. Every Run call moves each rule forward from the end of its last window toward now
 * minus two seconds minus the delay, at most ten seconds per call, so a backlog is worked off over
 * successive calls. Issues raised by analyzers are logged with a per-rule header, at Info for
 * notices and at Error otherwise. Dispose stops every analyzer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DelayedAnalysis
{
    class DelayedAnalysisScheduler : IDisposable
    {
        private static IProfiler Profile = Profiler.GetProfiler(typeof(DelayedAnalysisScheduler));
        private readonly ILog Log = LogManager.GetLogger(typeof(DelayedAnalysisScheduler));

        private readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Run updates each rule's LastTimeAnalyzed in place.
        /// </summary>
        private readonly OfflineAnalyzerInfoInternal[] _rules;

        public DelayedAnalysisScheduler(IRepoFactory repoFactory, params OfflineAnalyzerInfo[] rules)
            : this(repoFactory, rules.AsEnumerable())
        {
        }

        private class OfflineAnalyzerInfoInternal : OfflineAnalyzerInfo
        {
            public DateTime LastTimeAnalyzed { get; set; }

            public string MessageHeader { get; set; }

            public OfflineAnalyzerInfoInternal(OfflineAnalyzerInfo info)
                : base(info.Analyzer, info.Delay)
            {
                LastTimeAnalyzed = DateTime.MinValue;

                // Delays of five minutes or less are labelled ONLINE and longer ones OFFLINE,
                // followed by the approximate delay.
                MessageHeader = info.Delay.TotalMinutes <= 5 ? "ONLINE" : "OFFLINE";
                MessageHeader += " db analysis ";
                MessageHeader += $"({info.Delay.ToApproxDurationString()} delay) ";
            }
        }

        public DelayedAnalysisScheduler(IRepoFactory repoFactory, IEnumerable<OfflineAnalyzerInfo> rules)
        {
            _repoFactory = repoFactory;
            _rules = rules.Select(r => new OfflineAnalyzerInfoInternal(r)).ToArray();

            foreach (var rule in _rules)
            {
                // The lambda captures the rule so the handler can log with that rule's header.
                rule.Analyzer.IssueFound += (issue, message) => rule_IssueFound(rule, issue, message);
            }
        }

        private void rule_IssueFound(OfflineAnalyzerInfoInternal rule, IssueType type, string message)
        {
            if (type == IssueType.Notice)
            {
                Log.Info(rule.MessageHeader, message);
            }
            else
            {
                Log.Error(rule.MessageHeader, message);
            }
        }

        public void Run()
        {
            using (Profile.Step("Run"))
            {
                var now = TimeProvider.UtcNow;

                foreach (var rule in _rules)
                {
                    using (Profile.Step("single-rule"))
                    {
                        // On the first run the start is set to the current window end, so begin is
                        // one second past end and nothing is analyzed. For example, with now at
                        // 12:00:10.7 and a 1-minute delay, end is 11:59:08 and the rule is
                        // skipped. A run at 12:00:12.3 then analyzes 11:59:09 to 11:59:10.
                        if (rule.LastTimeAnalyzed == DateTime.MinValue)
                        {
                            rule.LastTimeAnalyzed = GetOlderTimestamp(now.AddSeconds(-2), rule.Delay.TotalMinutes);
                        }

                        var begin = rule.LastTimeAnalyzed.AddSeconds(1);
                        var end = GetOlderTimestamp(now.AddSeconds(-2), rule.Delay.TotalMinutes);

                        if (begin > end)
                        {
                            continue;
                        }

                        // Windows longer than ten seconds are cut to ten, and the remainder is
                        // picked up by later calls.
                        if (end > begin + TimeSpan.FromSeconds(10))
                        {
                            Log.Info(rule.MessageHeader, "Time range for analysis is: ", new Range<DateTime>(begin, end), ", limiting to 10s");
                            end = begin + TimeSpan.FromSeconds(10);
                        }

                        try
                        {
                            Log.Debug(rule.MessageHeader, "Now analyzing time range: ", new Range<DateTime>(begin, end), "-", new Range<long>(begin.Ticks, end.Ticks));
                            var range = new Range<long>(begin.Ticks, end.Ticks);
                            rule.Analyzer.Analyze(_repoFactory, range);
                        }
                        catch (Exception ex)
                        {
                            // A window whose analysis throws is still marked as done below, so it
                            // is not retried.
                            Log.Error("Error while analyzing: ", ex);
                        }

                        rule.LastTimeAnalyzed = end;
                    }
                }
            }
        }

        /// <summary>
        /// Subtracts the delay and floors the result to a whole second, so consecutive windows line
        /// up on second boundaries.
        /// </summary>
        private DateTime GetOlderTimestamp(DateTime now, double delayInMinutes)
        {
            return now.AddMinutes(-delayInMinutes).FloorToSecond();
        }

        /// <summary>
        /// With disposing false nothing happens. An exception from one analyzer's Stop is logged
        /// and does not keep the others from stopping.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var rule in _rules)
                {
                    try
                    {
                        rule.Analyzer.Stop();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
