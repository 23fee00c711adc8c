/*
 * Applies analysis rules to the measurement frames of every PMU the rules reference, and raises
 * EventStarted or EventFinished whenever a rule's tracker reports an issue starting or finishing.
 * Analyze gathers the PMU ids from the rules, makes sure each PMU has a FramePreprocessor matching
 * its grid frequency, loads and time-orders the phasors, and then pulls results lazily from
 * GetResults. Preprocessors and rule trackers persist across calls, keyed by PMU id and by rule
 * id, so analysis state carries over from one time range to the next. On the first call that finds
 * packets, the trackers are primed with one zero-timestamp frame per PMU and their issue status is
 * reset, so that call raises only events seen in the real frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using log4net;

namespace Obtarel.Pmu.Concentrator.DelayedAnalysis
{
    public class RulesAnalyzer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RulesAnalyzer));
        private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(RulesAnalyzer));
        /// <summary>
        /// One preprocessor per PMU id. It is replaced when that PMU's grid frequency differs from
        /// the one it was built with.
        /// </summary>
        private readonly Dictionary<int, FramePreprocessor> _processors = new Dictionary<int, FramePreprocessor>();
        /// <summary>
        /// Keyed through RuleByIdComparer, so a rule whose contents change but whose id stays the
        /// same still finds its old tracker. GetResults then swaps in the new rule and a fresh
        /// analyzer.
        /// </summary>
        private readonly Dictionary<AnalysisRule, AnalysisTracker> _analyzers = new Dictionary<AnalysisRule, AnalysisTracker>(new RuleByIdComparer());
        /// <summary>
        /// Cleared only at the end of an Analyze call that got past every early return. Calls that
        /// return early leave it set, so priming happens on the first call that actually has
        /// packets.
        /// </summary>
        private bool _firstInit = true;
        /// <summary>
        /// Pairs a PMU id with its measurements. The constructor orders the given list by timestamp
        /// and keeps that same list.
        /// </summary>
        private class PmuRelatedPackets
        {
            private readonly int _id;
            private readonly IList<SimplePhasor> _meas;

            public int PmuId { get { return _id; } }
            public IList<SimplePhasor> Measurements { get { return _meas; } }

            public PmuRelatedPackets(int id, IList<SimplePhasor> measurements)
            {
                _id = id;
                measurements.InsertionSort(m => m.Timestamp);
                _meas = measurements;
            }
        }

        /// <summary>
        /// Both events start as no-op handlers so they can be raised without null checks.
        /// </summary>
        public event Action<IAnalyzerStatus> EventFinished = a => { };
        public event Action<IAnalyzerStatus> EventStarted = a => { };

        public void Analyze(IRepoFactory repoFactory, IIndexable<AnalysisRule> rules, Range<Int64> timeRange)
        {
            using (Profile.Step("Analyze"))
            {
                if (rules.Length == 0) { return; }
                // Every rule contributes its LeftValue PMU, and its RightValue PMU when a
                // RightValue is present. Distinct removes repeats, so each PMU is loaded once.
                List<int> pmuIdsToAnalyze = rules
                    .Select(r => r.LeftValue.PmuId)
                    .Concat(rules.Select(r => r.RightValue).Where(v => v != null).Select(v => v.PmuId)).Distinct().ToList();
                if (pmuIdsToAnalyze.Count == 0) { return; }
                var groupRepo = repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                // The group is taken at the range start only, so a frequency change inside the
                // range is picked up on a later call.
                List<MeasurementGroup> measGroups = pmuIdsToAnalyze.Select(id => groupRepo.GetMeasurementGroupForTimestamp(id, timeRange.Start)).ToList();
                var measSetupRepo = repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();
                foreach (var mg in measGroups)
                {
                    var pmuId = mg.PmuId;
                    var fp = _processors.GetOrDefault(pmuId);
                    // A new preprocessor replaces the old one and drops whatever state the old one
                    // held.
                    if (fp == null || fp.GridFrequency != mg.GridFreq)
                    {
                        if (fp != null) { Log.Warn("WARNING! Grid frequency changed during analysis, creating new preprocessor"); }
                        _processors[pmuId] = new FramePreprocessor((int)mg.GridFreq, timestamp => measSetupRepo.GetMeasurementSetupForTimestamp(pmuId, timestamp), true);
                    }
                }
                var packetsById = new List<PmuRelatedPackets>();
                using (Profile.Step("repo-getpackets"))
                {
                    foreach (var pmuId in pmuIdsToAnalyze)
                    {
                        var meas = repoFactory.WithinSession<IMeasurementPacketRepo, List<SimplePhasor>>(
                            r => r.GetPhasors(pmuId.Yield(), timeRange, 50, FrameExportOptions.WithPmuTime | FrameExportOptions.WithGpsTime)
                                .ToList());
                        if (meas.Count > 0) { packetsById.Add(new PmuRelatedPackets(pmuId, meas)); }
                    }
                }
                // If no PMU has frames in the range, the method returns here without touching
                // trackers or _firstInit.
                if (packetsById.Count == 0) { return; }

                using (Profile.Step("get-results-and-notify"))
                {
                    // GetResults is a lazy iterator, so ToList is needed to make the priming pass
                    // run at all. The clones leave the real measurements untouched for the full
                    // pass below.
                    if (_firstInit)
                    {
                        // first frames timestamp for each device can be wrong; for first init, we do not care about analysis notifications
                        long nulltimestamp = 0;
                        // Timestamp is named property, cannot be overriden; Create a copy of first measurement with altered timestamps,
                        var reducedMeasurements = packetsById.Select(p => new PmuRelatedPackets(p.PmuId,
                                                                                                p.Measurements
                                                                                                 .Select(m =>
                                                                                                             {
                                                                                                                 var clone = m.Clone();
                                                                                                                 clone.ReportedTicks = nulltimestamp;
                                                                                                                 clone.TimeReceived = nulltimestamp;
                                                                                                                 return clone;
                                                                                                             }).Take(1).ToList()));
                        GetResults(rules, reducedMeasurements).ToList();
                        _analyzers.ForEach(a => a.Value.ResetIssueStatus());
                    }

                    // Preprocessing and rule analysis happen while this loop pulls results.
                    // Statuses other than Started and Finished raise no event.
                    foreach (var result in GetResults(rules, packetsById))
                    {
                        switch (result.CurrentStatus)
                        {
                            case IssueStatus.Started:
                                OnEventStarted(result);
                                break;
                            case IssueStatus.Finished:
                                OnEventFinished(result);
                                break;
                        }
                    }
                    _firstInit = false;
                }
            }
        }

        /// <summary>
        /// Preprocesses every PMU's frames, then finds or creates each rule's tracker and yields
        /// what that tracker reports. Because this is an iterator, none of this runs until the
        /// caller enumerates the results.
        /// </summary>
        private IEnumerable<IAnalyzerStatus> GetResults(IIndexable<AnalysisRule> rules, IEnumerable<PmuRelatedPackets> packetsById)
        {
            using (Profile.Step("GetResults"))
            {
                Dictionary<int, List<IPreprocessedFrame>> frames = new Dictionary<int, List<IPreprocessedFrame>>();
                using (Profile.Step("preprocess"))
                {
                    foreach (var packets in packetsById)
                    {
                        // Preprocessors were created in Analyze for the PMUs that the rules
                        // reference.
                        var pp = _processors[packets.PmuId];
                        var packetsCollection = frames.GetOrCreate(packets.PmuId, () => new List<IPreprocessedFrame>());
                        foreach (var f in packets.Measurements)
                        {
                            var result = pp.Process(f, f.GpsStatus);
                            packetsCollection.Add(result);
                        }
                    }
                }
                using (Profile.Step("analyze"))
                {
                    foreach (var r in rules)
                    {
                        AnalysisTracker at = null;
                        if (_analyzers.TryGetValue(r, out at))
                        {
                            // The key matched by id, but full equality differs, so the rule's
                            // contents have changed.
                            if (!at.Rule.Equals(r))
                            {
                                // HACK: in case rule changed but id is the same, we want to wipe all status of a analyzer
                                // and continue as like it were new. This enables changing analysis rules in database
                                // without having to restart the application
                                LogRuleChanged(at.Rule, r);
                                at.Rule = r;
                                at.Analyzer = Analyzer.CreateFor(r);
                            }
                        }
                        else
                        {
                            at = new AnalysisTracker(r, Analyzer.CreateFor(r));
                            _analyzers[r] = at;
                            LogNewRule(r);
                        }
                        // FrameGetter looks frames up by PMU id. A PMU with no frames in this
                        // range yields an empty sequence rather than failing.
                        foreach (var result in at.Analyze(new FrameGetter(id => GetForPmu(frames, id))))
                        {
                            yield return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A rule first seen during the initial load is logged at info level; one that appears
        /// later is logged as a warning.
        /// </summary>
        private void LogNewRule(AnalysisRule rule)
        {
            if (_firstInit) { Log.Info("Analyis rule loaded: " + rule); }
            else { Log.Warn("NEW ANALYSIS RULE: " + rule); }

        }

        private void LogRuleChanged(AnalysisRule oldRule, AnalysisRule newRule)
        {
            StringBuilder log = new StringBuilder();
            log.AppendLine("ANALYSIS RULE CHANGED:");
            log.Append(" - old rule: ");
            log.AppendLine(oldRule.ToString());
            log.Append(" - new rule: ");
            log.Append(newRule.ToString());
            Log.Warn(log.ToString());
        }

        private IEnumerable<IPreprocessedFrame> GetForPmu(Dictionary<int, List<IPreprocessedFrame>> frames, int id)
        {
            var result = frames.GetOrDefault(id);
            if (result == null) { return Enumerable.Empty<IPreprocessedFrame>(); }
            return result;
        }

        protected virtual void OnEventFinished(IAnalyzerStatus result)
        {
            EventFinished(result);
        }

        protected virtual void OnEventStarted(IAnalyzerStatus result)
        {
            EventStarted(result);
        }

        /// <summary>
        /// Sets a rule's tracker status directly, creating the tracker first if none exists for
        /// that rule id.
        /// </summary>
        internal void SetStatus(AnalysisRule rule, AnalyzerStatus analyzerStatus)
        {
            _analyzers.GetOrCreate(rule, () => new AnalysisTracker(rule, Analyzer.CreateFor(rule))).SetCurrentStatus(analyzerStatus);
        }
    }

    /// <summary>
    /// Rules are matched by Id, except when either Id is 0, in which case the rule's own Equals
    /// decides. The hash is the Id, so all rules with Id 0 share one bucket.
    /// </summary>
    public class RuleByIdComparer : IEqualityComparer<AnalysisRule>
    {
        public bool Equals(AnalysisRule x, AnalysisRule y)
        {
            if (x.Id == 0 || y.Id == 0) { return x.Equals(y); }
            return x.Id == y.Id;
        }

        public int GetHashCode(AnalysisRule obj)
        {
            return (int)obj.Id;
        }
    }
}
