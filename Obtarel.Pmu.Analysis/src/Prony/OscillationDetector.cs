/*
 * Watches phasor measurement data for sustained oscillation modes and records them as mode events.
 * For each detection rule, the constructor builds a trend pipeline. Its calculator context yields,
 * per timestamp, a source channel plus frequency, amplitude and sigma channels for every mode
 * slot. Analyze feeds each time range through these contexts, smooths every mode's values in a
 * per-mode EventState, and tracks when a mode turns active or goes quiet. DumpIfLongEnough applies
 * the rule's duration, frequency and amplitude checks, raises events and saves finished ones.
 * CloseActiveEvents drains the final results and closes open events, so it belongs after the last
 * Analyze.
 */
using System.Linq;
using System.Text;
using log4net;
using Obtarel.Collections;
using Obtarel.Core.Entities;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Analysis.Trends;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;
using System;
using System.Collections.Generic;


namespace Obtarel.Pmu.Analysis.Prony {
    /// <summary>
    /// Keeps per-rule and per-mode tracking state between Analyze calls. A row whose timestamp is
    /// not at least one sample step after the last kept row is skipped, so a range that goes back
    /// in time yields nothing.
    /// </summary>
    public class OscillationDetector : IOfflineAnalyzer, IStoppable {
        private static readonly ILog Log = Logger.Get<OscillationDetector>();
        /// <summary>
        /// Mode channel names requested for every rule; they go into each request's modechannels.
        /// </summary>
        private static readonly string[] _allModeChans = { "me_src", "md_amp", "md_freq", "md_damp", "mo_amp", "mo_freq", "mo_damp" };

        /// <summary>
        /// Raised with a readable summary both when an event first qualifies (ModeEventDetected)
        /// and when it closes (ModeEventFinished).
        /// </summary>
        public event Action<IssueType, string> IssueFound;

        /// <summary>
        /// Raised once per event, the first time a still-active mode passes every check in
        /// DumpIfLongEnough.
        /// </summary>
        public event Action<ModeEvent> EventStarted;

        /// <summary>
        /// Raised when a qualifying event closes, before it is saved and its mode slot is reset.
        /// </summary>
        public event Action<ModeEvent> EventEnded;

        private readonly TriggerSource _triggerSrc;

        private readonly IRepoFactory _repoFactory;

        private readonly ModeDetectionRule[] _rules;

        private readonly TrendPronySettings _pronyOptions;

        /// <summary>
        /// Shortest gap in ticks allowed by the gap and duration limits: OverlapFrames steps of
        /// 1/Fps seconds. With the defaults (1 frame, 10 fps) it is 10,000,000 / 10 = 1,000,000
        /// ticks, or 0.1 s.
        /// </summary>
        private readonly long _minGapForFps;

        private readonly ServerTrendSettings _serversett;

        private readonly Func<PronyTrendGraph> _pronyTrendGraphProvider;

        private readonly IModeCache _modeCache;

        /// <summary>
        /// One entry per rule, at the same index as in _rules; each entry is filled by
        /// ConfigureRuleState in the constructor.
        /// </summary>
        private readonly RuleModeStates[] _states;

        /// <summary>
        /// Number of mode slots tracked per rule: (Order / 2 + 2) * 3. With Order 40 that is (20 +
        /// 2) * 3 = 66, so every calculator row must carry 2 + 3 * 66 = 200 channels.
        /// </summary>
        private readonly int _maxModes;

        /// <summary>
        /// Offsets into a calculator row. Mode m uses index m * 3 + offset, so mode 0 reads
        /// frequency, amplitude and sigma at 2, 3 and 4, and mode 1 at 5, 6 and 7.
        /// OneTimeSanityCheck enforces this layout.
        /// </summary>
        internal const int FRQ_IDX_OFFS = 2;
        internal const int MAG_IDX_OFFS = 3;
        internal const int SIG_IDX_OFFS = 4;

        public OscillationDetector(
                IRepoFactory repoFactory,
                TriggerSource triggerSource,
                ServerTrendSettings serverSettings,
                DateTime startTime,
                ModeDetectionRule[] rules = null,
                TrendPronySettings pronyOptions = null,
                IModeCache modeCache = null,
                Func<PronyTrendGraph> pronyTrendGraphProvider = null) {
            _repoFactory = repoFactory;
            _triggerSrc = triggerSource;
            _serversett = serverSettings;
            _pronyTrendGraphProvider = pronyTrendGraphProvider;
            _modeCache = modeCache;

            // The session is opened even when rules are supplied; the repository is only queried
            // when rules is null.
            using (var s = repoFactory.OpenSession()) {
                var repo = s.GetRepo<IModeDetectionRuleRepo>();
                // Unless rules are given, they are read from the repository, and only rules flagged
                // ShouldRunOnline get a state slot. Slot i in _states always pairs with _rules[i].
                _rules = rules ?? repo.Query().Where(r => r.ShouldRunOnline).ToArray();
            }

            // Sized before the loop below fills it; every slot must be set before Analyze runs.
            _states = new RuleModeStates[_rules.Length];
            // Default estimator settings used when none are given. They match CreatePronySettings
            // except for WindowSize, which is 100 here and 40 there.
            _pronyOptions = pronyOptions ?? new TrendPronySettings {
                Fps = 10,
                CacheResults = false,
                AlwaysIncludePhaseAndAmp = false,
                DoNotGroupModesByFrequency = false,
                WindowSize = 100,
                OverlapFrames = 1,
                Order = 40,
                TrackerInactiveStepsThreshold = 10,
                EstimationType = EstimationAlgorithm.Nlm,
            };
            // Reads OverlapFrames.Value, so supplied settings must have OverlapFrames set here.
            // RuleModeStates and DumpIfLongEnough fall back to 1 when it is null.
            _minGapForFps = _pronyOptions.OverlapFrames.Value * TimeSpan.TicksPerSecond / _pronyOptions.Fps;
            _maxModes = (_pronyOptions.Order / 2 + 2) * 3;

            // Each rule gets its own trend graph, generator, calculator and context, built by
            // ConfigureRuleState.
            for (var i = 0; i < _rules.Length; i++) {
                var rule = _rules[i];
                ConfigureRuleState(repoFactory, i, rule, startTime);
            }
        }

        /// <summary>
        /// Builds the processing chain for one rule and stores it in _states[i]. It requests the
        /// rule's quantity as one channel for the rule's PMU plus all mode channels, over a range
        /// from startTime to 100 years later. It validates the request, then creates the generator
        /// settings, the full-fps generator, the calculator and the context, each built from the
        /// ones before.
        /// </summary>
        private void ConfigureRuleState(IRepoFactory repoFactory, int i, ModeDetectionRule rule, DateTime startTime) {
            // Settings getter handed to the trend graph. It ignores the definition passed in and
            // always loads the rule's own EstimationSettings by SettingsId in a fresh session.
            EstimationSettings TrendSettingGetter(ValueDefinition vd) {
                return repoFactory.WithinSession<IEstimationSettingsRepo, EstimationSettings>(
                                      r => r.FindById(rule.SettingsId));
            }

            // A supplied provider takes precedence; a new PronyTrendGraph is built only when there
            // is no provider or the provider returns null.
            var trend = _pronyTrendGraphProvider?.Invoke() ?? new PronyTrendGraph(
                                repoFactory, _serversett, null,
                                _pronyOptions, _modeCache,
                                TrendSettingGetter, null);



            // The stored quantity code is turned back into a value definition, and then into the
            // channel name the request uses.
            var quantity = AggregateQuantity.FromCode(rule.Quantity);
            var def = quantity.ToValueDefinition(new DefaultGeneratorSettings());
            var modechan = ValueDefNameHelper.GetChannelNameFromDefinition(def);

            var request = new TrendGraph.RequestParams {
                devices = new[] { rule.PmuId },
                channels = new[] { modechan },
                modechannels = GetAllModes().ShallowCopy(),
                startTime = startTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                endTime = startTime.AddYears(100).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                PronyOptions = _pronyOptions,
                gps = 1, // required
                pu = 1, // and this
            };

            // Validation runs with no user restrictions; any error message aborts construction of
            // the whole detector.
            var err = trend.ValidateParams(request, UserRestrictions.None(), null);
            if (err != null) {
                throw new InvalidOperationException("Error validating params: " + err);
            }

            Console.WriteLine($" as '{request.RequestedDefinitions[0]}'");


            // Set after validation and before the generator settings are created from the request,
            // so the generator sees it.
            request.returnMinMaxAvg = false;

            var generatorSettings = trend.CreateDataGeneratorSettings(request);
            var gen = trend.CreateDataGeneratorForFullFpsValues(request);

            // The calculator and its context share the request's time range; the context is the
            // stateful object that Analyze feeds measurements into.
            var calc = gen.CreateMultipleChannelCalculator(request.timeRange);

            var defsToProcess = gen.CreateValueDefs(generatorSettings, gen.DefinitionsToProcess).ToList();
            var requestedDefs = gen.CreateValueDefs(generatorSettings, generatorSettings.RequestedDefinitions).ToList();
            var context = calc.CreateContext(request.timeRange, defsToProcess, requestedDefs, gen.GetAnalysisOptions(generatorSettings));

            // _maxModes fixes how many EventState slots the rule tracks, and so the channel count
            // that OneTimeSanityCheck expects.
            _states[i] = new RuleModeStates(rule, gen, calc, context, _maxModes, _pronyOptions);
        }
        
        /// <summary>
        /// Returns the shared static array; ConfigureRuleState passes it through ShallowCopy before
        /// placing it in a request.
        /// </summary>
        private static string[] GetAllModes() =>
            _allModeChans;

        /// <summary>
        /// Builds an unsaved ModeDetectionRule for one PMU and quantity. The channel name is parsed
        /// into its first value definition. Estimation settings are generated from that definition
        /// and the PMU's latest measurement group and setup, and their repository id is fetched or
        /// created. The returned rule itself is not persisted here.
        /// </summary>
        public static ModeDetectionRule CreateRule(IRepoFactory repofactory,
                                                   int pmuId, string quantity,
                                                   double magThreshold, double sigmaThresh, double cyclesActive,
                                                   int maxGap, double minFreq, double maxFreq) {

            var def = ValueDefNameHelper
                      .GetDefinitionsFromChannelName(quantity, true, false).First();

            var mg = repofactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().GetLastMeasurementGroupForDevice(pmuId);
            var ms = repofactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>().GetLastMeasurementSetupForDevice(pmuId);

            var sett = EstimationSettingsGenerator.Create(EstimationAlgorithm.Nlm, 40, 100, true, def, mg, ms);
            var id = repofactory.WithinSession<IEstimationSettingsRepo, long>(r => r.GetOrCreateId(sett));

            // The seconds threshold is the larger of EstWindow and EstOrder, times 1.5 / 10; if
            // the larger is 100, it comes to 15 s. The quantity is stored as a code derived from
            // the parsed definition, not as the raw channel name.
            return new ModeDetectionRule {
                DurationThresholdCycles = cyclesActive,
                DurationThresholdSeconds = Math.Max(sett.EstWindow, sett.EstOrder) * 1.5 / 10,
                MagnitudeThreshold = magThreshold,
                SigmaThreshold = sigmaThresh,
                MaxGapSteps = maxGap,
                PmuId = pmuId,
                Quantity = AggregateQuantity.FromValueDefinition(def).ToCode(),
                MinFreq = minFreq,
                MaxFreq = maxFreq,
                SettingsId = id,
            };
        }

        /// <summary>
        /// Processes one time range for every rule. Null arguments are rejected here, but allowed
        /// on the final pass.
        /// </summary>
        public void Analyze(IRepoFactory repoFactory, Obtarel.Collections.Range<long> timeRange) => Analyze(repoFactory, timeRange, false);
        
        /// <summary>
        /// Core loop shared by Analyze and CloseActiveEvents. For each rule it obtains calculator
        /// rows, either by processing database measurements for the range or, on the final pass, by
        /// taking the context's remaining results. It then runs every mode slot of each row through
        /// the event state machine.
        /// </summary>
        private void Analyze(IRepoFactory repoFactory, Obtarel.Collections.Range<long> timeRange, bool finalCall) {
            if (!finalCall && timeRange == null) {
                throw new ArgumentNullException(nameof(timeRange));
            }

            if (!finalCall && repoFactory == null) {
                throw new ArgumentNullException(nameof(repoFactory));
            }

            if (Log.IsDebugEnabled) {
                if (finalCall) {
                    Log.Debug("Analyze: finalCall");
                } else {
                    Log.Debug($"Analyze: {timeRange.Project(r => r.AsDTString())}");
                }
            }

            // Rules are handled one after another, each using only its own slot in _states.
            for (var pmuRuleIdx = 0; pmuRuleIdx < _rules.Length; pmuRuleIdx++) {
                var pmu = _rules[pmuRuleIdx].PmuId;
                var state = _states[pmuRuleIdx];

                IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> calcMeases;

                if (!finalCall) {
                    // Measurements are fetched for this rule's PMU only and pushed through the
                    // rule's stateful calculator context.
                    var meases = state.Generator.GetMeasurementsDb(timeRange, pmu.Yield());
                    calcMeases = state.Context.Process(meases, false);
                } else {
                    // Final pass: asks the context for the results it still holds, with no new
                    // input.
                    calcMeases = state.Context.GetFinalResults();
                }

                foreach (var meas in calcMeases) {
                    // Validates the channel layout on the first row and records the quantity code
                    // used for events.
                    state.OneTimeSanityCheck(meas);

                    // Rate limit: a row less than MinTicksBetweenSamples after the last kept row
                    // is dropped. With 10 fps and one overlap frame, rows at 0.00, 0.05 and 0.10 s
                    // keep only 0.00 and 0.10. LastTimestamp starts at 0.
                    if (meas.Timestamp - state.LastTimestamp < state.MinTicksBetweenSamples) {
                        continue;
                    }

                    state.LastTimestamp = meas.Timestamp;

                    // Every mode slot is examined for each row, even slots whose frequency is
                    // missing.
                    for (var modeIdx = 0; modeIdx < state.States.Length; modeIdx++) {
                        var modeState = state.States[modeIdx];

                        // Seconds since this mode's last valid sample, used as the time step for
                        // the three filters below. It is computed before any reset in the gap
                        // check.
                        var seconds = (meas.Timestamp - modeState.LastValidTimestamp) / (double) TimeSpan.TicksPerSecond;

                        // Gap check against the last valid sample. The allowed gap is MaxGapSteps
                        // cycles of the filtered frequency, at least _minGapForFps, or one hour
                        // when that frequency is NaN. An open event is closed as finished, and the
                        // slot is reset in any case.
                        if (TicksElapsed(meas.Timestamp, modeState.LastValidTimestamp)
                            > GetMaxAllowedGapWithinEvent(modeState.Freq.Value, state.Rule.MaxGapSteps)) {

                            if (modeState.CurrentEvent != null) {
                                if (Log.IsDebugEnabled) {
                                    Log.Debug($" PMU#{pmu}: potential mode M{modeIdx + 1} finished tracking at {modeState.LastTimeActive.AsDTString()}: " +
                                              $"f={modeState.Freq.Value:0.00}, z={modeState.Damping.Value:0.00}, A={modeState.Amp.Value:0.00}");
                                }

                                DumpIfLongEnough(finished: true, pmu, modeIdx, state.QuantityCode, modeState, state.Rule, _pronyOptions);
                            }

                            modeState.Reset();
                        }

                        // Frequency is read with ValueOrNaN, so a missing value skips this mode
                        // for the row; amplitude and sigma are then read with Value.
                        var mode_freq = meas.Values[modeIdx * 3 + FRQ_IDX_OFFS].ValueOrNaN();
                        if (mode_freq.IsNaNOrInfinite()) {
                            continue;
                        }

                        var mode_amp = meas.Values[modeIdx * 3 + MAG_IDX_OFFS].Value;

                        var mode_sigma = meas.Values[modeIdx * 3 + SIG_IDX_OFFS].Value;

                        // A sigma below -1 discards the sample entirely; it neither updates the
                        // filters nor counts toward the averages.
                        if (mode_sigma < -1) {
                            continue;
                        }

                        // While an event is open, skipped rows are charged as missed steps:
                        // AmpCount grows by their number and DampingSum shrinks by 0.005 per step,
                        // at most 0.25. Example with 0.1 s steps: a 0.35 s gap gives 3,500,000 /
                        // 1,000,000 = 3, lowered to 2. So AmpCount += 2 and DampingSum -= 0.01,
                        // which lowers the event's average damping.
                        if (modeState.CurrentEvent != null &&
                            modeState.LastValidTimestamp > 0 &&
                            meas.Timestamp - modeState.LastValidTimestamp > state.MinTicksBetweenSamples) {
                            var missedSteps = (meas.Timestamp - modeState.LastValidTimestamp) / state.MinTicksBetweenSamples;
                            if (missedSteps > 1) {
                                missedSteps--;
                            }

                            modeState.AmpCount += (int) missedSteps.LimitTo(0, 100000);
                            modeState.DampingSum -= (missedSteps / 200.0).LimitTo(0.0, 0.25);
                        }

                        // Only samples that pass the frequency and sigma checks advance
                        // LastValidTimestamp, which drives both the gap check and the filter time
                        // step.
                        modeState.LastValidTimestamp = meas.Timestamp;

                        // Each filter receives the raw value and the elapsed seconds. The filtered
                        // values drive activation and the gap limits, and supply the event's
                        // instantaneous amplitude.
                        modeState.Amp.Process(mode_amp, seconds);
                        modeState.Freq.Process(mode_freq, seconds);
                        modeState.Damping.Process(mode_sigma, seconds);

                        if (mode_amp > modeState.AmpMax) {
                            modeState.AmpMax = mode_amp;
                        }

                        // These running sums, divided by OtherCount, give the averages that
                        // DumpIfLongEnough checks against the rule and copies into the event.
                        modeState.FreqsSum += mode_freq;
                        modeState.DampingSum += mode_sigma;
                        modeState.AmpsSum += mode_amp;

                        modeState.AmpCount++;
                        modeState.OtherCount++;

                        if (Log.IsDebugEnabled) {
                            Log.Debug($"PMU#{pmu}:  M{modeIdx + 1} active at {meas.Timestamp.ToDateTimeUtc():MM-dd HH:mm:ss} f={mode_freq:0.00}Hz sigma={mode_sigma:0.0}" +
                                      $"filtered f={modeState.Freq.Value:0.00} A={modeState.Amp.Value:0.000}; avg f={modeState.FreqsSum / modeState.OtherCount:0.00} A={modeState.AmpsSum / modeState.OtherCount:0.000}");
                        }

                        // Activation compares the filtered sigma held in Damping with the rule's
                        // SigmaThreshold.
                        if (modeState.Damping.Value > state.Rule.SigmaThreshold) {
                            // A FirstTimeActive of 0 marks the start of a new active stretch; only
                            // Reset clears it.
                            if (modeState.FirstTimeActive == 0) {
                                modeState.FirstTimeActive = meas.Timestamp;
                                if (Log.IsDebugEnabled) {
                                    Log.Info($" PMU#{pmu}: STARTED tracking potential mode M{modeIdx + 1} at {meas.Timestamp.ToDateTimeUtc().ToSortableUTCString()}: " +
                                             $"f={modeState.Freq.Value:0.00}, z={modeState.Damping.Value:0.00}, A={modeState.Amp.Value:0.00}");
                                }
                            } else {
                                if (Log.IsDebugEnabled) {
                                    Log.Debug($" - PMU#{pmu}: still tracking potential mode M{modeIdx + 1} at {meas.Timestamp.ToDateTimeUtc().ToSortableUTCString()}: " +
                                              $"f={modeState.Freq.Value:0.00}, z={modeState.Damping.Value:0.00}, A={modeState.Amp.Value:0.00}");
                                }
                            }

                            // Called before LastTimeActive moves. On the first active row,
                            // LastTimeActive is still 0, so the span is negative and no event is
                            // created yet. A later row creates the event once LastTimeActive -
                            // FirstTimeActive reaches the minimum duration.
                            DumpIfLongEnough(finished: false, pmu, modeIdx, state.QuantityCode, modeState, state.Rule, _pronyOptions);

                            modeState.LastTimeActive = meas.Timestamp;
                        } else if (modeState.CurrentEvent != null) {
                            if (TicksElapsed(meas.Timestamp, modeState.LastTimeActive)
                                > GetMaxAllowedGapWithinEvent(modeState.Freq.Value, state.Rule.MaxGapSteps)) {
                                if (Log.IsDebugEnabled) {
                                    Log.Debug($" PMU#{pmu}: potential mode M{modeIdx + 1} finished tracking at " +
                                              $"{modeState.LastTimeActive.AsDTString()}: " +
                                              $"f={modeState.Freq.Value:0.00}, z={modeState.Damping.Value:0.00}, A={modeState.Amp.Value:0.00}");
                                }

                                DumpIfLongEnough(finished: true, pmu, modeIdx, state.QuantityCode, modeState, state.Rule, _pronyOptions);
                                modeState.Reset();
                            }
                        }
                    }
                }

                // Final pass only: an event still open after the last rows is closed as finished,
                // which saves it if it passes the checks.
                if (finalCall) {
                    for (var j = 0; j < state.States.Length; j++) {
                        var modeState = state.States[j];

                        if (modeState.CurrentEvent != null) {
                            DumpIfLongEnough(finished: true, pmu, j, state.QuantityCode, modeState, state.Rule, _pronyOptions);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drains each context's final results and closes open events. The null arguments are
        /// accepted because the final pass uses neither the range nor the passed factory; saving
        /// goes through _repoFactory.
        /// </summary>
        public void CloseActiveEvents() {
            Analyze(null, null, true);
        }

        /// <summary>
        /// Tracking state for one mode slot of one rule. It holds the three filters, running sums
        /// and counts for averages, the first and last times of the active stretch, and the event
        /// object once one has qualified. A non-null CurrentEvent means an event has been announced
        /// and not yet closed.
        /// </summary>
        internal class EventState {
            public readonly int ModeNo;
            public long LastValidTimestamp;
            public long FirstTimeActive, LastTimeActive;
            /// <summary>
            /// The filters are built with 5 and NaN as arguments and kept for the slot's lifetime;
            /// Reset feeds them NaN instead of replacing them.
            /// </summary>
            public readonly PT1Filter Amp = new PT1Filter(5, double.NaN);
            public double AmpMax, AmpsSum;
            public readonly PT1Filter Freq = new PT1Filter(5, double.NaN);
            public double FreqsSum;
            public readonly PT1Filter Damping = new PT1Filter(5, double.NaN);
            public double DampingSum;
            /// <summary>
            /// AmpCount also grows by missed steps while an event is open. OtherCount counts only
            /// accepted samples and is the divisor for all averages.
            /// </summary>
            public int AmpCount;
            public int OtherCount;
            public ModeEvent CurrentEvent;

            public EventState(int mode) {
                ModeNo = mode;
            }

            /// <summary>
            /// Returns the slot to idle so that the next active stretch starts a new event. The
            /// ModeEvent reference is dropped, not cleared, so a listener that kept the object
            /// still holds its final values.
            /// </summary>
            public void Reset() {
                CurrentEvent = null;
                LastValidTimestamp = 0;
                FirstTimeActive = 0;
                LastTimeActive = 0;
                AmpMax = 0;
                AmpsSum = 0;
                FreqsSum = 0;
                DampingSum = 0;
                AmpCount = 0;
                OtherCount = 0;
                Amp.Process(double.NaN, 1.0);
                Freq.Process(double.NaN, 1.0);
                Damping.Process(double.NaN, 1.0);
            }
        }

        /// <summary>
        /// Per-rule pipeline objects and mode slots. LastTimestamp is shared by all modes of the
        /// rule and implements the rate limit in Analyze.
        /// </summary>
        private class RuleModeStates {
            public bool _sanityCheckDone;
            public long QuantityCode;
            public long LastTimestamp;

            public readonly int NumModes;
            /// <summary>
            /// Minimum spacing of kept rows: OverlapFrames (default 1) steps of 1/Fps s, in integer
            /// ticks. At 10 fps and one frame this is 1,000,000 ticks; at 3 fps one step is
            /// 3,333,333 ticks.
            /// </summary>
            public readonly long MinTicksBetweenSamples;

            public readonly ModeDetectionRule Rule;
            public readonly ITrendDataGenerator Generator;
            public readonly MultipleChannelCalculator Calculator;
            public readonly MultipleChannelCalculator.ICalculatorContext Context;
            
            public readonly EventState[] States;

            public RuleModeStates(ModeDetectionRule rule,
                                  ITrendDataGenerator gen,
                                  MultipleChannelCalculator calc,
                                  MultipleChannelCalculator.ICalculatorContext ctx,
                                  int numModes,
                                  TrendPronySettings opts) {
                Rule = rule;
                Generator = gen;
                Calculator = calc;
                Context = ctx;
                NumModes = numModes;

                var step = TimeSpan.TicksPerSecond / opts.Fps;
                MinTicksBetweenSamples = step * (opts.OverlapFrames ?? 1);

                // One EventState per mode slot, numbered 0 to numModes - 1; the slot number also
                // equals the PhaseNumber its channels must carry.
                States = Enumerable.Range(0, numModes).Select(i => new EventState(i)).ToArray();
            }

            /// <summary>
            /// Throws if the calculator's channel layout differs from what Analyze indexes.
            /// Expected: 2 + 3 * NumModes channels, with index 0 unprocessed. Each mode i needs a
            /// ModeFrequency, ModeAmplitude and ModeSigma channel at i * 3 + 2, + 3 and + 4, each
            /// with PhaseNumber i. Index 1 is not checked. The flag is set only after all checks
            /// pass.
            /// </summary>
            internal void OneTimeSanityCheck(MultipleChannelCalculator.MultipleChannelMeasurements meas) {
                if (_sanityCheckDone) {
                    return;
                }

                // The quantity code is taken from the row's source channel and stamped on every
                // event this rule creates.
                QuantityCode = AggregateQuantity.FromValueDefinition(meas.ChannelDefinitions[0]).ToCode();

                {
                    // States.Length equals NumModes, so the expected count in the message matches
                    // the check.
                    if (meas.ChannelDefinitions.Length != 2 + 3 * States.Length) {
                        DumpChDefs(meas.ChannelDefinitions);
                        throw new InvalidOperationException($"Unexpected number of chdefs! " +
                                                            $"Expected {(2 + 3 * NumModes)} " +
                                                            $"chans for {NumModes} modes, but " +
                                                            $"got {meas.ChannelDefinitions.Length}");
                    }

                    var sourceChdef = meas.ChannelDefinitions[0];
                    if (sourceChdef.Processing != AnalysisProcessing.None) {
                        DumpChDefs(meas.ChannelDefinitions);
                        throw new InvalidOperationException($"Unexpected chdef at idx {0}: " +
                                                            $"{meas.ChannelDefinitions[0].Processing}");
                    }

                    for (var i = 0; i < NumModes; i++) {
                        var ampChdef = meas.ChannelDefinitions[i * 3 + OscillationDetector.FRQ_IDX_OFFS];
                        if (ampChdef.Processing != AnalysisProcessing.ModeFrequency
                            || ampChdef.PhaseNumber != i) {
                            DumpChDefs(meas.ChannelDefinitions);
                            throw new InvalidOperationException($"Unexpected chdef at idx {i}: " +
                                                                $"{ampChdef.Processing}");
                        }

                        var freqChdef = meas.ChannelDefinitions[i * 3 + OscillationDetector.MAG_IDX_OFFS];
                        if (freqChdef.Processing != AnalysisProcessing.ModeAmplitude
                            || freqChdef.PhaseNumber != i) {
                            DumpChDefs(meas.ChannelDefinitions);
                            throw new InvalidOperationException($"Unexpected chdef at idx {i}: " +
                                                                $"{freqChdef.Processing}");
                        }

                        var sigChdef = meas.ChannelDefinitions[i * 3 + OscillationDetector.SIG_IDX_OFFS];
                        if (sigChdef.Processing != AnalysisProcessing.ModeSigma
                            || sigChdef.PhaseNumber != i) {
                            DumpChDefs(meas.ChannelDefinitions);
                            throw new InvalidOperationException($"Unexpected chdef at idx {i}: " +
                                                                $"{sigChdef.Processing}");
                        }
                    }
                }

                _sanityCheckDone = true;
            }

            /// <summary>
            /// Logs every channel definition, numbered from 1, as a single error entry before the
            /// caller throws.
            /// </summary>
            private static void DumpChDefs(ValueDefinition[] channelDefinitions) {
                var sb = new StringBuilder(2048);
                sb.AppendLine("Unexpected channel defs returned by meas. analyzer: ");
                for (var i = 0; i < channelDefinitions.Length; i++) {
                    sb.AppendLine($" {i + 1}. {channelDefinitions[i]}");
                }

                Log.Error(sb.ToString());
            }
        }

        /// <summary>
        /// Qualifies, announces and, on finish, stores the event for one mode slot, returning
        /// whether the slot counts as an event. With finished false and an event already open it
        /// returns at once, so event fields are refreshed only at creation and at close. A failing
        /// stretch is reset only when finished; otherwise its sums stay for later rows.
        /// </summary>
        private bool DumpIfLongEnough(bool finished, int pmu, int mode, long quantity, EventState state, ModeDetectionRule rule, TrendPronySettings opts) {
            if (!finished && state.CurrentEvent != null) {
                return true;
            }

            // Duration check: the active span must reach the larger of DurationThresholdCycles
            // periods of the filtered frequency and DurationThresholdSeconds, at least
            // _minGapForFps. A NaN frequency demands one hour.
            var minDuration = GetMinValidEventDuration(state.Freq.Value, rule);
            if (state.LastTimeActive - state.FirstTimeActive < minDuration) {
                if (finished) {
                    if (Log.IsDebugEnabled) {
                        Log.Debug($" PMU#{pmu}: mode M{mode + 1} f={state.Freq.Value:0.0} TOO SHORT " +
                                  $"(< {minDuration/ TimeSpan.TicksPerSecond:0.0}s)");
                    }

                    state.Reset();
                }

                return false;
            }

            // The average over accepted samples, not the filtered frequency, must lie within
            // MinFreq..MaxFreq inclusive.
            var avgFreq = state.FreqsSum / state.OtherCount;
            if (avgFreq < rule.MinFreq || avgFreq > rule.MaxFreq) {
                if (finished) {
                    if (Log.IsDebugEnabled) {
                        Log.Debug($" PMU#{pmu}: mode M{mode + 1} freq is outside rule limits");
                    }

                    state.Reset();
                }

                return false;
            }

            var avgAmp = state.AmpsSum / state.OtherCount;
            // The average amplitude only needs to reach 90% of MagnitudeThreshold; with a
            // threshold of 2.0, an average of 1.85 passes and 1.75 fails.
            if (avgAmp < rule.MagnitudeThreshold * 0.9) {
                if (finished) {
                    if (Log.IsDebugEnabled) {
                        Log.Debug($" PMU#{pmu}: mode M{mode + 1} long enough but avg AMP {avgAmp:0.0} < {rule.MagnitudeThreshold}*0.9 " +
                                  $"(f={state.Freq.Value:0.0}, z={state.Damping.Value:0.0}, A={state.Amp.Value:0.0})");
                    }

                    state.Reset();
                }

                return false;
            }

            var evt = state.CurrentEvent;
            var startTime = state.FirstTimeActive;

            var overlapSafetyFactor = 1.0;

            // The event start is moved back by one overlap window, OverlapFrames / Fps seconds
            // times the factor 1.0; with the defaults that is 0.1 s before FirstTimeActive. The
            // duration below is measured from this earlier start.
            var estimationStartTime = startTime - (long)(overlapSafetyFactor * (opts.OverlapFrames ?? 1) * TimeSpan.TicksPerSecond / opts.Fps);

            // Creation happens once per event; start, PMU and quantity are fixed then and never
            // updated.
            if (evt == null) {
                evt = state.CurrentEvent = new ModeEvent();
                evt.StartTimestamp = estimationStartTime;
                evt.PmuId = pmu;
                evt.Quantity = quantity;
            }

            evt.Freq = (float) avgFreq;
            evt.Duration = state.LastTimeActive - estimationStartTime;
            evt.ModeNo = (byte) mode;
            evt.Amp = (float) state.Amp.Value;
            evt.AvgAmp = (float) avgAmp;
            evt.MaxAmp = (float) state.AmpMax;
            // Average damping divides DampingSum, including the missed-step deductions, by
            // OtherCount.
            evt.Damp = (float) (state.DampingSum / state.OtherCount);

            var sb = new StringBuilder();

            // An unfinished call here always has a newly created event and raises EventStarted; a
            // finished call raises EventEnded. Both come before IssueFound.
            if (!finished) {
                EventStarted?.Invoke(evt);

                sb.Append("OSCILLATION EVENT DETECTED: ");
            } else {
                EventEnded?.Invoke(evt);

                sb.Append("Oscillation event finished: ");
            }

            WriteBasicEventInfo(evt, sb);
            IssueFound?.Invoke(finished ? IssueType.ModeEventFinished : IssueType.ModeEventDetected, sb.ToString());


            // Finished events are saved in their own session and the slot is reset, so a later
            // active stretch on the same slot starts a new ModeEvent.
            if (finished) {
                using (var s = _repoFactory.OpenSession()) {
                    var repo = s.GetRepo<IModeEventRepo>();
                    repo.Save(evt);
                }

                state.Reset();
            }

            return true;
        }

        /// <summary>
        /// Same values as the constructor's defaults except WindowSize, which is 40.
        /// </summary>
        public static TrendPronySettings CreatePronySettings() => new TrendPronySettings {
            Fps = 10,
            CacheResults = false,
            AlwaysIncludePhaseAndAmp = false,
            DoNotGroupModesByFrequency = false,
            WindowSize = 40,
            OverlapFrames = 1,
            Order = 40,
            TrackerInactiveStepsThreshold = 10,
            EstimationType = EstimationAlgorithm.Nlm,
        };

        /// <summary>
        /// Appends a two-line summary: PMU id and event Id, then the start time, average frequency
        /// and average amplitude, with two decimals in invariant culture.
        /// </summary>
        private static void WriteBasicEventInfo(ModeEvent e, StringBuilder sb) {
            sb.Append("PMU");
            sb.Append(e.PmuId);
            sb.Append(" ");
            sb.Append("OSCILLATION EVENT no. ");
            sb.Append(e.Id);
            sb.AppendLine();
            sb.Append(" started at ");
            sb.Append(e.StartTimestamp.AsDTString());
            sb.Append(": freq=");
            sb.Append(e.Freq.ToStringInvariant("0.00"));
            sb.Append(" Hz, mag=");
            sb.Append(e.AvgAmp.ToStringInvariant("0.00"));
            sb.AppendLine();
        }

        /// <summary>
        /// Allowed silence in ticks: cycles periods of freq, floored at _minGapForFps. Example: 3
        /// cycles at 0.5 Hz gives 6 s = 60,000,000 ticks. 3 cycles at 40 Hz gives 750,000 ticks,
        /// raised to 1,000,000 with the defaults. A NaN frequency allows one hour.
        /// </summary>
        private double GetMaxAllowedGapWithinEvent(double freq, double cycles) {
            if (freq.IsNaN()) {
                return TimeSpan.TicksPerHour;
            }

            return ((long) (cycles / freq * TimeSpan.TicksPerSecond)).NotLessThan(_minGapForFps);
        }

        /// <summary>
        /// Example: DurationThresholdCycles 5 at 0.25 Hz is 20 s, which is more than a 15 s seconds
        /// threshold, so the result is 200,000,000 ticks. A NaN frequency demands one hour.
        /// </summary>
        private double GetMinValidEventDuration(double freq, ModeDetectionRule rule) {
            if (freq.IsNaN()) {
                return TimeSpan.TicksPerHour;
            }

            return ((long) (Math.Max(rule.DurationThresholdCycles / freq, rule.DurationThresholdSeconds) * TimeSpan.TicksPerSecond)).NotLessThan(_minGapForFps);
        }

        /// <summary>
        /// Plain tick difference, returned as double so it compares directly with the gap limits.
        /// </summary>
        private static double TicksElapsed(long now, long before) {
            return now - before;
        }

        
        
        public void Stop() {
            // nothing interesting to do at this moment
        }
    }
}
