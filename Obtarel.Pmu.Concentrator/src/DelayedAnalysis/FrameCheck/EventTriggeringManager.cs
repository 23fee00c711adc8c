/*
 * Turns rule-analyzer start and finish notifications, plus externally reported trigger events,
 * into stored Event, DiffEvent and SheddingEvent records, and raises text reports about them
 * through IssueFound. Analyze fetches the online rules when none are passed. On its first run it
 * also restores still-open database events into _activeEvents and into the analyzer's status, and
 * then it runs the RulesAnalyzer, whose EventStarted and EventFinished handlers create and finish
 * events. _activeEvents maps a rule to its open event: CreateNewEvent fills it, and FinishEvent
 * reloads, merges, saves and then removes the entry. When updateExistingEvents is set, events are
 * merged with stored events of the same rule lying within 1.8 seconds of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Concentrator.CSockets.Messages;
using Obtarel.Pmu.Concentrator.CSockets.Parsers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DelayedAnalysis.FrameCheck
{
    /// <summary>
    /// Analyze and the non-diff branch of ProcessExternalEvent run under _analyzerLock.
    /// ProcessSheddingEvent and ProcessDiffEvent take no lock.
    /// </summary>
    public class EventTriggeringManager : IOfflineAnalyzer, IStoppable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EventTriggeringManager));

        /// <summary>
        /// Treats two rules as equal when their LeftValue matches and their RightValue matches,
        /// where a null RightValue equals only another null.
        /// </summary>
        private class RuleComparer : IEqualityComparer<AnalysisRule>
        {
            public bool Equals(AnalysisRule x, AnalysisRule y)
            {
                return x.LeftValue.Equals(y.LeftValue)
                    && ((x.RightValue != null && x.RightValue.Equals(y.RightValue))
                        || (x.RightValue == null && y.RightValue == null));
            }

            public int GetHashCode(AnalysisRule obj)
            {
                var hash = obj.LeftValue.GetHashCode();
                // The RightValue is mixed in only when present, so two rules whose right sides are
                // both null hash by LeftValue alone, in line with Equals.
                if (obj.RightValue != null)
                    hash = hash*31 + obj.RightValue.GetHashCode()*7;
                return hash;
            }
        }

        private readonly RulesAnalyzer _alerter;
        private readonly TriggerSource _source;
        private readonly bool _updateExistingEvents;
        /// <summary>
        /// Holds the filtered online rule list under the single key 0, so Analyze calls without
        /// rules share one query result.
        /// </summary>
        private readonly Obtarel.Collections.Cache<int, IIndexable<AnalysisRule>> _rulesCache = new Obtarel.Collections.Cache<int, IIndexable<AnalysisRule>>();
        private readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Set on the first LoadDatabaseEvents call, so unfinished database events are restored at
        /// most once per instance.
        /// </summary>
        private bool _previousSessionLoaded;

        /// <summary>
        /// C# lock is reentrant, so LoadDatabaseEvents can take this lock again while Analyze or
        /// ProcessExternalEvent already holds it.
        /// </summary>
        private readonly object _analyzerLock = new object();

        /// <summary>
        /// The open event for each rule, with keys compared by RuleByIdComparer. A rule has at most
        /// one entry; a new start for the same rule overwrites it.
        /// </summary>
        private readonly Dictionary<AnalysisRule, Event> _activeEvents = new Dictionary<AnalysisRule, Event>(new RuleByIdComparer());

        /// <summary>
        /// Starting with no-op handlers lets the class raise these events without checking for null
        /// subscribers.
        /// </summary>
        public event Action<IssueType, string> IssueFound = (a, b) => { };
        public event Action<Event> EventCreated = evt => { };
        public event Action<Event> EventEnded = evt => { };

        /// <summary>
        /// Subscribes to the analyzer at once; the handlers stay attached until Stop is called.
        /// </summary>
        public EventTriggeringManager(IRepoFactory repoFactory, RulesAnalyzer alerter, TriggerSource source, bool updateExistingEvents = false)
        {
            _repoFactory = repoFactory;
            _source = source;
            _alerter = alerter;
            _updateExistingEvents = updateExistingEvents;

            AttachHandlers();
        }

        private void AttachHandlers()
        {
            _alerter.EventStarted += Alerter_IssueFound;
            _alerter.EventFinished += _alerter_IssueResolved;
        }

        private void DetachHandlers()
        {
            _alerter.EventStarted -= Alerter_IssueFound;
            _alerter.EventFinished -= _alerter_IssueResolved;
        }

        /// <summary>
        /// The database session is closed before _alerter.Analyze runs. The alerter's handlers open
        /// their own sessions through _repoFactory.
        /// </summary>
        public void Analyze(IRepoFactory repoFactory, IIndexable<AnalysisRule> rules, Range<long> timeRange)
        {
            lock (_analyzerLock)
            {
                using (var session = repoFactory.OpenSession())
                {
                    if (rules == null)
                    {
                        // When rules is null, only online rules whose NativeAnalysisRuleType is
                        // None are used, and they are fetched through the cache with a 10-second
                        // time span.
                        rules = _rulesCache.GetOrAdd(0, i => session.GetRepo<IAnalysisRuleRepo>().FindAllOnlineRules().Where(r => r.NativeAnalysisRuleType == NativeAnalysisRuleType.None).AsIndexable(),TimeSpan.FromSeconds(10));
                    }
                    // Restoring open events before the analyzer runs means the seeded statuses are
                    // in place when analysis of this range starts.
                    LoadDatabaseEvents(timeRange, session);
                }
                _alerter.Analyze(repoFactory, rules, timeRange);
            }
        }

        private void LoadDatabaseEvents(Range<long> timeRange, IRepoSession session)
        {
            lock (_analyzerLock)
            {
                // The flag is set before the repository is read, so the load is attempted only
                // once, whatever its outcome.
                if (_previousSessionLoaded) return; 

                _previousSessionLoaded = true;

                var repo = session.GetRepo<IEventRepo>();
                var unfinishedEvents = repo.GetUnfinishedEvents();

                var ids = new List<long?>();
                foreach (var evt in unfinishedEvents)
                {
                    // Skips events that cannot be keyed or finished, events starting after this
                    // range, and events of rules that are not online or are hidden.
                    if (evt.Id == null || evt.AnalysisRule == null) continue;
                    if (evt.TimeStarted > timeRange.End) continue;
                    if (!evt.AnalysisRule.ShouldRunOnline) continue; // sanity check
                    if (evt.AnalysisRule.IsHidden) continue; // sanity check

                    Event existingEvent;
                    // A second open event for a rule already in the map closes the earlier one
                    // with a fixed duration and its start value as the peak. The later event then
                    // takes the rule's slot.
                    if (_activeEvents.TryGetValue(evt.AnalysisRule, out existingEvent))
                    {
                        // MERGING
                        existingEvent.Duration = 10*60*1000000L; // 1 minute
                        existingEvent.PeakValue = existingEvent.StartValue;
                        existingEvent.PeakValueTime = existingEvent.TimeStarted;
                        repo.Update(existingEvent);
                    }
                    _activeEvents[evt.AnalysisRule] = evt;
                    ids.Add(evt.Id);
                }

                if (ids.Count > 0)
                {
                    Log.Info("Found unfinished events, IDs: ", ids.StringJoin(','));
                    // Seeds a status for every entry in _activeEvents, not just the ones read in
                    // this call. Each seeded status uses the event's start time and start value,
                    // with the rule's ErrorThreshold as the error.
                    foreach (var evt in _activeEvents.Values)
                    {
                        var rule = evt.AnalysisRule;
                        var started = new DateTime((long) evt.TimeStarted, DateTimeKind.Utc);
                        var r = new AnalysisResult()
                                    {
                                        AbsError = rule.ErrorThreshold,
                                        PreviousTimeExaminedUTC = started,
                                        TimeExaminedUTC = started,
                                        Type = AnalysisResultType.MinMax,
                                        Value = evt.StartValue
                                    };
                        _alerter.SetStatus(rule, new AnalyzerStatus()
                                                     {
                                                         CurrentResult = r,
                                                         FirstResult = r,
                                                         CurrentStatus = IssueStatus.BecameTooSmall,
                                                         PeakResult = r,
                                                         Rule = rule,
                                                         UtcTimeStarted = started,
                                                     });
                    }
                }
            }
        }

        public void Analyze(IRepoFactory repoFactory, Range<long> timeRange)
        {
            Analyze(repoFactory, null, timeRange);
        }

        void Alerter_IssueFound(IAnalyzerStatus result)
        {
            CreateNewEvent(result);
        }

        /// <summary>
        /// Called with doNotMergeWithPrevious for externally reported events, so those never attach
        /// to an existing stored event.
        /// </summary>
        private void CreateNewEvent(IAnalyzerStatus result, bool doNotMergeWithPrevious = false)
        {
            using (var session = _repoFactory.OpenSession())
            {
                var eventRepo = session.GetRepo<IEventRepo>();

                Log.Info("New event detected for rule " + result.Rule.Id);
                var hideEvent = ShouldHideEvent(result);
                var newEvent = new Event()
                               {
                                   AnalysisRule = result.Rule,
                                   TimeStarted = result.UtcTimeStarted.Ticks,
                                   TriggerSource = _source,
                                   PmuId = result.Rule.LeftValue.PmuId,
                                   Quantity = result.Rule.LeftValue.Quantity,
                                   StartValue = result.CurrentResult.Value,
                                   Hide = hideEvent,
                                   HideInTrendView = ShouldHideEventInTrendView(result.Rule)
                               };

                // The new event is registered before the merge check, so a later finish finds an
                // entry for the rule.
                _activeEvents[result.Rule] = newEvent;

                Event existingMergedEvent = null;
                // The new event has no Duration yet, so the merge search covers only its start
                // time plus or minus 1.8 seconds.
                if (_updateExistingEvents && !doNotMergeWithPrevious)
                {
                    existingMergedEvent = FindExistingOverlappingEvents(eventRepo, result.Rule, newEvent).FirstOrDefault();
                }

                // On a merge the new event is never saved. The stored event becomes the active
                // entry, and no IssueFound report or EventCreated is raised for it.
                if (existingMergedEvent != null)
                {
                    try
                    {
                        Log.Info("Found existing matching event in the database: ", existingMergedEvent.ToString());
                        UpdateExistingEvent(eventRepo, newEvent, existingMergedEvent);
                        newEvent = existingMergedEvent;
                        _activeEvents[result.Rule] = newEvent;
                        CreateOrUpdateEventGroup(session, newEvent);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed while updating existing (matching) event for rule {0}, utc time {1}".FormatWith(
                                    newEvent.AnalysisRule.Id, newEvent.TimeStarted), ex);
                        // A failed merge is logged, and the new event is then saved on its own
                        // below.
                    }
                }

                // Save is expected to assign the Id that FinishEvent later uses to reload the
                // event.
                eventRepo.Save(newEvent);
                CreateOrUpdateEventGroup(session, newEvent);

                LogErrorInfo(result, newEvent);
                if (hideEvent)
                {
                    Log.Error("Event " + newEvent.Id +
                              " was detected but timestamp was unreliable (0x7 with multiple PPS) - this event will be hidden!");
                }

                // EventCreated is raised only for newly saved events, not for merges.
                EventCreated(newEvent);
            }
        }

        private bool ShouldHideEventInTrendView(AnalysisRule rule)
        {
            // Events on Rocof or Def quantities are flagged to be hidden in the trend view.
            return rule.LeftValue.Quantity == QuantityType.Rocof ||
                rule.LeftValue.Quantity == QuantityType.Def;
        }

        private void CreateOrUpdateEventGroup(IRepoSession session, Event evt)
        {
            var eventGroupRepo = session.GetRepo<IEventGroupRepo>();
            eventGroupRepo.CreateOrUpdateEventGroup(evt);
        }

        void _alerter_IssueResolved(IAnalyzerStatus result)
        {
            FinishEvent(result);
        }

        /// <summary>
        /// Gets its result from the stored copy of the active event, not the in-memory one. When
        /// either lookup fails it logs and returns, and the map entry is left in place.
        /// </summary>
        private void FinishEvent(IAnalyzerStatus result, bool doNotMergeWithExisting = false)
        {
            Event evt = null;
            if (!_activeEvents.TryGetValue(result.Rule, out evt))
            {
                Log.Error("IssueResolved event fired, but no active event found");
                Log.Error(result.Rule.ToString());
                return;
            }

            using (var session = _repoFactory.OpenSession())
            {
                var eventRepo = session.GetRepo<IEventRepo>();

                var id = evt.Id;
                evt = eventRepo.Find(id);
                if (evt == null)
                {
                    Log.Error("Could not find event with id ", id.ToString());
                    return;
                }

                Log.Info("Event with id ", id.ToString(), " is finished");
                // A NaN peak is stored as 0.
                evt.PeakValue = result.PeakResult.Value.CoalesceNaN(0);
                evt.PeakValueTime = result.PeakResult.TimeExaminedUTC.Ticks;
                // The duration is the end ticks minus the start ticks, kept between 10,000 ticks
                // (1 ms) and one year of ticks. For example, an end equal to the start gives 0,
                // which becomes 10,000. An UtcTimeEnded of DateTime.MinValue gives a negative
                // value, which also becomes 10,000.
                evt.Duration = (result.UtcTimeEnded.Ticks - evt.TimeStarted.Value).LimitTo<long>(10*1000, 10*1000*1000L*60*60*24*365); // 1ms - 1 year

                if (_updateExistingEvents && !doNotMergeWithExisting)
                {
                    Log.Info("Merging existing events for this rule...");
                    // The counter is tested before it is incremented, so the loop runs at most
                    // five passes, and the logged iteration numbers run from 2 to 6.
                    var i = 1;
                    while (i++ < 6)
                    {
                        // Each pass searches again because merging can widen the event's start and
                        // end. The wider window may then reach further stored events of the rule.
                        var existingEvents = FindExistingOverlappingEvents(eventRepo, evt.AnalysisRule, evt)
                                                .Where(e => e.Id != evt.Id)
                                                .ToList();
                        Log.Info("Iteration ", i.ToString(), ": found ", existingEvents.Count.ToString(), " overlapping events");
                        if (existingEvents.Count == 0) break;

                        // Every overlapping event is folded into evt and then deleted, so only the
                        // finishing event remains in storage.
                        foreach (var existing in existingEvents)
                        {
                            MergeEvent(existing, evt);
                            eventRepo.Delete(existing);
                        }
                    }
                }

                Log.Info("Merged event: ", evt.ToString());
                CreateOrUpdateEventGroup(session, evt);
                eventRepo.Update(evt);
                // The map entry is removed only after the update, so the rule can open a new event
                // afterwards.
                _activeEvents.Remove(result.Rule);

                // Events carrying the Merged flag finish without an IssueFound report, but
                // EventEnded is still raised.
                if (!evt.TriggerSource.HasFlag(TriggerSource.Merged))
                {
                    LogTurnedValid(result, evt);
                }
                EventEnded(evt);
            }
        }

        private IEnumerable<Event> FindExistingOverlappingEvents(IEventRepo eventRepo, AnalysisRule rule, Event newEvent)
        {
            // 1.8 * 1000 * 10000 is 18,000,000 ticks, that is 1.8 s. An event starting at T with a
            // 5 s duration is searched from T−1.8 s to T+6.8 s. With no duration, the search runs
            // from T−1.8 s to T+1.8 s.
            Range<long> timeRange = new Range<long>(
                                        (long)(newEvent.TimeStarted.Value - 1.8 * 1000 * 10000), // 1.8 seconds
                                        (long)(newEvent.TimeStarted.Value + (newEvent.Duration ?? 0) + 1.8 * 1000 * 10000)); // 1.8 seconds
            Log.Info("Searching for existing events for rule " + rule.Id + " and starts within time range " + timeRange);
            return eventRepo.GetRepoForRules(rule.Id.Yield())
                .FindByTimeRange(timeRange);
        }

        private void UpdateExistingEvent(IEventRepo eventRepo, Event newEvent, Event existing)
        {
            // The stored event keeps its own trigger flags and gains this manager's source plus
            // Merged. FinishEvent checks Merged to skip the finish report.
            existing.TriggerSource |= _source | TriggerSource.Merged;
            // Lifted comparisons of nullable longs are false when either side is null. So the
            // start moves earlier only when both times exist and the new one is earlier, and the
            // start value goes with it.
            if (existing.TimeStarted > newEvent.TimeStarted && existing.TimeStarted != null && newEvent.TimeStarted != null)
            {
                Log.Info("Updating existing event with new start time");
                existing.TimeStarted = (long)newEvent.TimeStarted;
                existing.StartValue = newEvent.StartValue;
            }
            // From CreateNewEvent the new event's Duration is always null, so there the else
            // branch is the one that runs.
            if (existing.Duration == null && newEvent.Duration != null)
            {
                existing.Duration = newEvent.Duration;
            }
            else
            {
                if (newEvent.TimeStarted > existing.TimeStarted && newEvent.TimeStarted != null && existing.TimeStarted != null)
                {
                    // The duration is changed only when the later event starts beyond the stored
                    // duration. In that case the stored duration is increased by the gap between
                    // the two starts.
                    if (existing.Duration < newEvent.TimeStarted - existing.TimeStarted)
                    {
                        existing.Duration = existing.Duration + newEvent.TimeStarted - existing.TimeStarted;
                    }
                }
            }
            existing.EventGroup = newEvent.EventGroup;
            eventRepo.Update(existing);
        }

        /// <summary>
        /// Widens merged to cover both events: the earlier start with its start value, the later
        /// end, the higher in-range peak, and Hide if either is hidden.
        /// </summary>
        private void MergeEvent(Event existing, Event merged)
        {
            Log4NetExt.Info(Log, "Merging event ", existing.ToString(), " with target...");

            if (existing.TimeStarted < merged.TimeStarted && existing.TimeStarted != null && merged.TimeStarted != null)
            {
                // TimeEnded is read before the start moves and written back afterwards, so moving
                // the start earlier keeps the same end point.
                var timeEnded = merged.TimeEnded;
                merged.TimeStarted = existing.TimeStarted;
                merged.StartValue = existing.StartValue;
                merged.TimeEnded = timeEnded;
            }

            if (existing.TimeEnded > merged.TimeEnded && existing.TimeEnded != null && merged.TimeEnded != null)
            {
                merged.TimeEnded = existing.TimeEnded;
            }

            if (existing.PeakValueTime != null)
            {
                // The existing peak is taken only if its time falls inside merged's final
                // start-to-end span, and only when merged has no peak time yet or a lower peak.
                if (((long)existing.PeakValueTime).IsBetween((long)merged.TimeStarted, (long)merged.TimeEnded)
                    && (merged.PeakValueTime == null || existing.PeakValue > merged.PeakValue))
                {
                    merged.PeakValue = existing.PeakValue;
                    merged.PeakValueTime = existing.PeakValueTime;
                }
            }

            if (existing.Hide) merged.Hide = true;
        }

        public void ProcessExternalEvent(CTriggerEvent evt)
        {
            // Diff-trigger reports go to ProcessDiffEvent without taking _analyzerLock.
            if (evt.Source == CEventSource.DiffTrig)
            {
                ProcessDiffEvent(evt);
            }
            else
            {
                Log.Info("External evt: " + evt);
                lock (_analyzerLock)
                {
                    AnalysisRule rule;
                    QuantityType quantity;

                    using (var session = _repoFactory.OpenSession())
                    {
                        // Restores open database events if that has not happened yet, using a
                        // one-second range from the first time over the threshold.
                        LoadDatabaseEvents(new Range<long>(evt.FirstTimeOverThreshold.Ticks,
                            evt.FirstTimeOverThreshold.Ticks + TimeSpan.TicksPerSecond), session);

                        var repo = session.GetRepo<IAnalysisRuleRepo>();
                        rule = repo.Find(evt.Id);
                        if (rule == null)
                        {
                            Log.Error(String.Format("Invalid CSockets Id ({0}), unable to find matching rule", evt.Id));
                            return;
                        }
                        quantity = rule.LeftValue.Quantity;
                    }

                    // The absolute distance between the reported maximum and the rule's expected
                    // value becomes the result's error.
                    var absError = Math.Abs((double)evt.MaxValue - rule.ExpectedValue);

                    var result = new AnalysisResult()
                    {
                        AbsError = absError,
                        Type = AnalysisResultType.MinMax,
                        Value = ((double)evt.MaxValue).CoalesceNaN(0),
                        TimeExaminedUTC = evt.TimeTriggered
                    };

                    // A missing end time becomes DateTime.MinValue, which FinishEvent turns into
                    // the minimum 1 ms duration.
                    var status = new AnalyzerStatus()
                    {
                        Rule = rule,
                        CurrentResult = result,
                        CurrentStatus = evt.Type == CEventType.Started ? IssueStatus.BecameTooBig : IssueStatus.ResolvedIssue,
                        FirstResult = result,
                        UtcTimeStarted = evt.TimeTriggered,
                        UtcTimeEnded = evt.TimeEnded ?? DateTime.MinValue,
                        PeakResult = result
                    };

                    // A Def report opens and closes an event in one step. Creating it skips the
                    // merge, but finishing it may merge when updateExistingEvents is set. With an
                    // end 300 ms after the trigger, the duration becomes 3,000,000 ticks.
                    if (quantity == QuantityType.Def)
                    {
                        status.CurrentStatus = IssueStatus.BecameTooBig;
                        CreateNewEvent(status, true);
                        status.CurrentStatus = IssueStatus.ResolvedIssue;
                        FinishEvent(status);
                    }
                    else
                    {
                        // Other quantities open an event on a Started report and finish it
                        // otherwise. Both steps skip merging, and a finish with no open event for
                        // the rule is only logged.
                        if (evt.Type == CEventType.Started)
                            CreateNewEvent(status, true);
                        else
                            FinishEvent(status, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs without _analyzerLock and without touching _activeEvents or the analyzer.
        /// </summary>
        public void ProcessSheddingEvent(SheddingEvent evt)
        {
            using (var session = _repoFactory.OpenSession())
            {
                var repo = session.GetRepo<ISheddingEventRepo>();
                // A stored shedding event of the same PMU within one second of this start counts
                // as the same event.
                var found =
                    repo.FindByTimeRange(Range.Create(evt.TimeStarted, evt.TimeStarted + TimeSpan.TicksPerSecond))
                        .Where(d => d.PmuId == evt.PmuId).ToList();

                var isNew = true;
                SheddingEvent newEvent;
                // A match is treated as the finish of that event. Its earlier start time is kept,
                // it is updated, and a finished report is raised; otherwise the incoming object
                // itself is saved as a new event.
                if (found.Count > 0)
                {
                    newEvent = found.First();
                    isNew = false;
                    if (evt.TimeStarted < newEvent.TimeStarted)
                    {
                        newEvent.TimeStarted = evt.TimeStarted;
                    }
                }
                else
                {
                    newEvent = evt;
                }

                if (isNew)
                {
                    repo.Save(newEvent);
                    LogErrorInfo(newEvent);
                }
                else
                {
                    repo.Update(newEvent);
                    LogTurnedValid(newEvent);
                }
            }
        }

        private void LogTurnedValid(SheddingEvent evt)
        {
            var sb = new StringBuilder();
            sb.Append("Event finished: ");
            WriteBasicEventInfo(evt, sb);
            sb.AppendLine();
            IssueFound(IssueType.IssueResolved, sb.ToString());
        }

        private void LogErrorInfo(SheddingEvent evt)
        {
            var sb = new StringBuilder();
            sb.Append("EVENT STARTED: ");
            WriteBasicEventInfo(evt, sb);
            IssueFound(IssueType.IssueFound, sb.ToString());
        }

        /// <summary>
        /// Works like ProcessSheddingEvent, keyed on the power line looked up by the report's Id,
        /// and with an optional duration.
        /// </summary>
        private void ProcessDiffEvent(CTriggerEvent evt)
        {            
            C37powerLine line;
            using (var session = _repoFactory.OpenSession())
            {
                var repoPl = session.GetRepo<IC37powerLineRepo>();
                line = repoPl.Find(evt.Id);
                if (line == null)
                {
                    Log.Error(String.Format("Cannot find power line with id {0}", evt.Id));
                    return;
                }

                var repo = session.GetRepo<IDiffEventRepo>();
                // Repeated reports are matched only when both PMU ids equal the line's two ends,
                // in the same order, and start within one second of this trigger.
                var repoDiff = repo.GetRepoForDevices(new[] { line.LeftPmuId, line.RightPmuId });
                var found =
                    repoDiff.FindByTimeRange(Range.Create(evt.TimeTriggered.Ticks, evt.TimeTriggered.Ticks + TimeSpan.TicksPerSecond))
                        .Where(d=>d.LeftPmuId==line.LeftPmuId && d.RightPmuId==line.RightPmuId).ToList();

                var isNew = true;
                DiffEvent newEvent;
                if (found.Count > 0)
                {
                    newEvent = found.First();
                    isNew = false;
                    if (evt.TimeTriggered.Ticks < newEvent.TimeStarted)
                    {
                        newEvent.TimeStarted = evt.TimeTriggered.Ticks;
                    }
                } 
                else
                {
                    // A new diff event is an Angle quantity with a Constant vector. NaN start and
                    // max values are stored as 0, and the trigger time is used as the peak time.
                    newEvent = new DiffEvent()
                        {
                            Quantity = QuantityType.Angle,
                            Vector = AnalysisVectorType.Constant,
                            TimeStarted = evt.TimeTriggered.Ticks,
                            LeftPmuId = line.LeftPmuId,
                            RightPmuId = line.RightPmuId,
                            StartValue = (double)evt.StartValue.CoalesceNaN(0),
                            StartRestrainValue = (double)evt.OtherValue,
                            PeakValue = (double)evt.MaxValue.CoalesceNaN(0),
                            PeakValueTime = evt.TimeTriggered.Ticks
                        };
                }

                if (evt.Type == CEventType.Ended)
                {
                    // The duration is set only on an Ended report. For a first report that is not
                    // Ended, the duration stays null, and the finish text then shows a zero
                    // duration if it is reported as updated.
                    newEvent.Duration = (evt.TimeEnded - evt.TimeTriggered).Value.Ticks;
                }

                // The first report for a line and second is saved and reported as started; later
                // ones update the stored event and are reported as finished.
                if (isNew)
                {
                    repo.Save(newEvent);
                    LogErrorInfo(line, newEvent);
                }
                else
                {
                    repo.Update(newEvent);
                    LogTurnedValid(line, newEvent);
                }
            }
        }

        private void LogErrorInfo(IAnalyzerStatus result, Event e)
        {
            var sb = new StringBuilder();
            sb.Append("EVENT STARTED: ");
            WriteBasicEventInfo(result, e, sb);
            IssueFound(IssueType.IssueFound, sb.ToString());
        }

        private void LogErrorInfo(C37powerLine line, DiffEvent e)
        {
            var sb = new StringBuilder();
            sb.Append("EVENT STARTED: ");
            WriteBasicEventInfo(line, e, sb);
            IssueFound(IssueType.IssueFound, sb.ToString());
        }

        private bool ShouldHideEvent(IAnalyzerStatus result)
        {
            // Hides an event only when its first result was processed out of order and the rule is
            // on Frequency or on the Source or Status property.
            return (result.FirstResult.Flags & ProcessingFlags.OutOfOrder) == ProcessingFlags.OutOfOrder &&
                (result.Rule.LeftValue.Quantity == QuantityType.Frequency
                || result.Rule.LeftValue.Property == AnalysisProperty.Source || result.Rule.LeftValue.Property == AnalysisProperty.Status);
        }

        private void LogTurnedValid(C37powerLine line, DiffEvent e)
        {
            var sb = new StringBuilder();
            sb.Append("Event finished: ");
            WriteBasicEventInfo(line, e, sb);
            sb.AppendLine();
            sb.Append("Event duration: ");
            // A diff event with no duration prints a zero duration.
            sb.AppendLine(TimeSpan.FromTicks(e.Duration ?? 0).ToDurationString());
            IssueFound(IssueType.IssueResolved, sb.ToString());
        }

        private void LogTurnedValid(IAnalyzerStatus result, Event e)
        {
            var sb = new StringBuilder();
            sb.Append("Event finished: ");
            WriteBasicEventInfo(result, e, sb);
            // The finish report adds the peak and current results to the start details that
            // WriteBasicEventInfo writes.
            RenderResult(sb, "Peak value", result.PeakResult.TimeExaminedUTC, result.PeakResult.Value, result.Rule.LeftValue.GetUnit());
            RenderResult(sb, "Current value", result.CurrentResult.TimeExaminedUTC, result.CurrentResult.Value, result.Rule.LeftValue.GetUnit());

            IssueFound(IssueType.IssueResolved, sb.ToString());
        }

        private static void RenderValue(StringBuilder sb, double value, string unit)
        {
            // Values above 1000 in magnitude get one decimal, others five, always with an
            // invariant-culture thousands separator. For example, 1234.567 prints as "1,234.6" and
            // 0.5 as "0.50000".
            var format = Math.Abs(value) > 1000 ? "#,##0.0" : "#,##0.00000";
            sb.Append(value.ToString(format, CultureInfo.InvariantCulture));
            sb.Append(" ");
            sb.Append(unit);
        }

        private static void RenderValue(StringBuilder sb, double value, AnalysisRule rule)
        {
            RenderValue(sb, value, rule.LeftValue);
        }

        private static void RenderValue(StringBuilder sb, double value, ValueDefinition def)
        {
            RenderValue(sb, value, def.GetUnit());
        }

        private static void RenderTime(StringBuilder sb, DateTime dateTime)
        {
            sb.Append(dateTime.ToString("dd.MM.yy. HH:mm:ss.fff", CultureInfo.InvariantCulture));
        }

        private static void RenderResult(StringBuilder sb, string what, DateTime when, double value, string unit)
        {
            // The label is right-aligned in 13 characters, so "Start value", "Peak value" and
            // "Current value" line up in the report.
            sb.AppendFormat(" - {0,13} at UTC : ", what);
            RenderTime(sb, when);
            sb.Append(" was ");
            RenderValue(sb, value, unit);
            sb.AppendLine();
        }

        private static void WriteBasicEventInfo(IAnalyzerStatus result, Event e, StringBuilder sb)
        {
            // PMU ids are padded to two digits, so 7 prints as "[Pmu07]". A two-sided rule adds
            // its right PMU the same way.
            sb.Append("[Pmu{0:00}]".FormatWith(result.Rule.LeftValue.PmuId));
            if (result.Rule.RightValue != null) sb.Append("-[Pmu{0:00}]".FormatWith(result.Rule.RightValue.PmuId));
            sb.Append(" ");
            sb.Append("Event no. ");
            sb.Append(e.Id);
            sb.AppendLine();
            sb.Append(" - ");
            sb.AppendLine(result.Rule.Description ?? "no description");
            sb.Append(" - ");
            sb.AppendLine(result.Rule.ToString());
            sb.Append(" - Expected value was: ");
            RenderValue(sb, result.Rule.ExpectedValue, result.Rule);
            sb.AppendLine();
            RenderResult(sb, "Start value", result.UtcTimeStarted, result.FirstResult.Value, result.Rule.LeftValue.GetUnit());
        }

        private static void WriteBasicEventInfo(C37powerLine line, DiffEvent e, StringBuilder sb)
        {
            sb.Append("Powerline ");
            sb.Append(line);
            sb.Append(" ");
            sb.Append("DIFF EVENT no. ");
            sb.Append(e.Id);
            sb.AppendLine();
            sb.Append(" started at ");
            sb.Append(e.TimeStarted.ToDateTimeUtc().ToSortableUTCString());
            sb.AppendLine();
            sb.Append("Operate current (Id): ");
            RenderValue(sb, e.StartValue, "A");
            sb.Append(", restrain current (Ir): ");
            RenderValue(sb, e.StartRestrainValue, "A");
        }

        private static void WriteBasicEventInfo(SheddingEvent e, StringBuilder sb)
        {
            sb.Append("PMU");
            sb.Append(e.PmuId);
            sb.Append(" ");
            sb.Append("SHEDDING EVENT no. ");
            sb.Append(e.Id);
            sb.AppendLine();
            sb.Append(" started at ");
            sb.Append(e.TimeStarted.ToDateTimeUtc().ToSortableUTCString());
            sb.AppendLine();
            sb.Append("DV110kV currents: ");
            // The first unit argument carries the separator, so both currents print on one line.
            RenderValue(sb, e.MatuljiCurrent, "A, ");
            RenderValue(sb, e.BujeCurrent, "A");
        }

        public void Stop()
        {
            // Only the analyzer handlers are detached; _activeEvents and the external-event
            // methods stay usable.
            DetachHandlers();
        }      
    }
}
