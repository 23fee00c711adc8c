/*
 * Turns trend requests that name mode channels (strings such as "md_freq" or "me_amp") into value
 * definitions for each base channel and mode id. It then post-processes the computed channels in
 * both the raw (flattened) path and the aggregate path. ValidateParams fixes order and window
 * sizes and hands CreatePronyDefs to the base validation as the definition factory. After data is
 * produced, each Prony channel's mode id is moved into CustomProps and its PhaseNumber is replaced
 * by a 0/1/2 category derived from amplitude and frequency. Channels are then filtered against the
 * requested definitions, padded with empty channels and sorted by GetOrder. Both transform
 * overrides first rewrite reqParams.RequestedDefinitions to the non-expanded mode list before
 * relabelling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    /// Trend graph whose channels are Prony mode estimates (frequency, damping, amplitude, phase,
    /// energy) computed per base channel and per mode id.
    /// </summary>
    public class PronyTrendGraph : TrendGraph
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PronyTrendGraph));
        /// <summary>
        /// Upper bound applied to a non-zero requested order in ValidateParams.
        /// </summary>
        public static readonly int MaxOrder = 200;
        /// <summary>
        /// Never null after construction; the constructor substitutes default settings.
        /// </summary>
        private readonly TrendPronySettings _options;

        /// <summary>
        /// Passes null for the fourth base argument; the options are kept only in this class.
        /// </summary>
        public PronyTrendGraph(IRepoFactory repoFactory, ServerTrendSettings trendSettings, TrendDataGeneratorProvider trendGenProvider = null, TrendPronySettings options = null, IModeCache modeCache = null, Func<ValueDefinition, EstimationSettings> estSettings = null, Func<string, IDisposable> profilerFn = null) : base(repoFactory, trendSettings, trendGenProvider, null, modeCache, estSettings, profilerFn)
        {
            _options = options ?? new TrendPronySettings();
        }

        private Range<long> _requestedTimeRange;

        /// <summary>
        /// Returns null when valid, otherwise an error text. Any exception is logged and its text
        /// returned instead of thrown. It writes order, window, fps and estimation settings into
        /// reqParams, so callers must use reqParams after this returns.
        /// </summary>
        public override string ValidateParams(RequestParams reqParams, IUserRestrictions restrictions, Func<RequestParams, IEnumerable<ValueDefinition>> CreatePronyDefs = null)
        {
            try
            {
                // Null channel names are dropped first, so a list of only nulls is reported as
                // empty rather than failing later in GetModeQuantityByName.
                reqParams.modechannels = reqParams.modechannels.Where(d => d != null).ToArray();
                if (reqParams.modechannels.Length == 0 || reqParams.devices.Length == 0)
                {
                    return "no modechannels selected";
                }
                reqParams.PronyOptions = _options;

                // A window of 0 means the default of 100 samples; anything above 2000 is capped at
                // 2000.
                int win = reqParams.win == 0 ? 100 : reqParams.win;
                if (win > 2000)
                {
                    win = 2000;
                }
                // Estimation type codes above 5 fall back to algorithm 0.
                EstimationAlgorithm fetype = (EstimationAlgorithm)(reqParams.fetype > 5 ? 0 : reqParams.fetype);
                reqParams.PronyOptions.WindowSize = win;
                // Order 0 is replaced with 40 on reqParams itself, so YieldPronyDefs later sizes
                // the mode list from 40 as well.
                if (reqParams.order == 0)
                {
                    reqParams.order = 40;
                    reqParams.PronyOptions.Order = reqParams.order;
                    if (fetype == EstimationAlgorithm.OpenTsdbWinAvg)
                    {
                        reqParams.PronyOptions.WindowSize = reqParams.order; // window is order*downsample in opentsdb, here downsample = 1
                    }
                    else
                    {
                        reqParams.PronyOptions.WindowSize = win;
                    }
                }
                else
                {
                    // A non-zero order is limited to 10..MaxOrder only in PronyOptions;
                    // reqParams.order keeps the requested value.
                    reqParams.PronyOptions.Order = reqParams.order.LimitTo(10, MaxOrder);
                    if (fetype == EstimationAlgorithm.OpenTsdbWinAvg)
                    {
                        reqParams.PronyOptions.WindowSize = reqParams.PronyOptions.Order;  // window is order*downsample in opentsdb, here downsample = 1
                    }
                    else
                        if (reqParams.PronyOptions.WindowSize < reqParams.PronyOptions.Order*2)
                        {
                        // The window must cover at least twice the order. Example: order 60 with
                        // window 100 gives 100 < 120, so the window becomes 122.
                        reqParams.PronyOptions.WindowSize = reqParams.PronyOptions.Order*2 + 2;
                    }
                }
                // The local CreatePronyDefs method of this class is passed, not the parameter of
                // the same name.
                var err = base.ValidateParams(reqParams, restrictions, this.CreatePronyDefs);
                if (err == null)
                {
                    _requestedTimeRange = reqParams.timeRange; // to validate time range from aggregate
                }
                // These are set whatever base validation returned, so even a failed request leaves
                // reqParams with full-fps output at the configured Prony fps.
                reqParams.fullfps = 1;
                reqParams.returnFullFps = true;
                reqParams.targetfps = _options.Fps;
                reqParams.PronyOptions.UseUnfiltered = reqParams.unfilt == 1;
                reqParams.PronyOptions.EstimationType = fetype;

                return err;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return ex.ToString();
            }
        }


        /// <summary>
        /// Builds an aggregate generator over this graph's data generator and value definitions,
        /// then returns every channel it produces for the requested time range.
        /// </summary>
        public override CachedResults GetAggregateValues(RequestParams reqParams, Func<bool> cancelRequested)
        {
            // prepare params
            CreateDataGeneratorSettings(reqParams);
            var gen = new AggregateTrendGenerator(_repoFactory, new TrendDataGeneratorProvider(CreateTrendDataGenerator), _valueDefsProvider, null);
            // The aggregate window is in ticks and is converted to whole seconds with truncation;
            // for example, 600,000,000 ticks gives 60.
            int aggregateIntervalInSeconds = (int)(reqParams.aggregateWindowSize / (TimeSpan.TicksPerSecond * 1));
            TrendDataGeneratorSettings genSettings = CreateDataGeneratorSettings(reqParams);
            var opts = new AggregateTrendGeneratorSettings()
            {
                GeneratorSettings = genSettings,
                AggregateIntervalInSeconds = aggregateIntervalInSeconds,
                AlwaysProcessInvalidGps = reqParams.gps == 1,
            };
            IEnumerable<AggregateChannel> results = gen.GetAggregatesForSpecificChannels(reqParams.timeRange, opts);
            return new CachedResults(results.ToList(), 0);
        }


        /// <summary>
        /// Graph grouping ignores the mode-id/phase number, so all mode ids of one quantity land in
        /// the same graph.
        /// </summary>
        protected override IEqualityComparer<ValueDefinition> GraphGroupingComparer
        {
            get { return IgnorePhaseComparer.Instance; }
        }

        /// <summary>
        /// Compares value definitions by quantity, property, vector type, processing and parent,
        /// leaving PhaseNumber out.
        /// </summary>
        public class IgnorePhaseComparer : IEqualityComparer<ValueDefinition>
        {
            public static readonly IgnorePhaseComparer Instance = new IgnorePhaseComparer();

            /// <summary>
            /// Two nulls are equal and one null is unequal. Parents are compared through this same
            /// overload, so parent chains are also matched without phase numbers.
            /// </summary>
            public bool Equals(ValueDefinition x, ValueDefinition y)
            {
                if (x == null)
                {
                    return y == null;
                }
                if (y == null)
                {
                    return false;
                }

                return
                    x.Quantity == y.Quantity &&
                    x.Property == y.Property &&
                    x.VectorType == y.VectorType
                    && x.Processing == y.Processing
                    && Equals(x.ParentValue, y.ParentValue);
            }

            /// <summary>
            /// Hashes only Quantity, Processing and Property. These are a subset of the fields
            /// Equals checks, so equal definitions always get equal hashes.
            /// </summary>
            public int GetHashCode(ValueDefinition obj)
            {
                unchecked
                {
                    int hash = 5001539;
                    hash = hash * 17 ^ obj.Quantity.GetHashCode();
                    hash = hash * 17 ^ obj.Processing.GetHashCode();
                    hash = hash * 17 ^ obj.Property.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Runs the base flattening, then relabels Prony channels by mode significance, filters
        /// them against the requested definitions and adds empty placeholders before sorting. Every
        /// ModeAmplitude channel needs a ModeFrequency channel with the same parent and mode id,
        /// because the frequency dictionary is read with the indexer, which throws when a key is
        /// absent.
        /// </summary>
        protected override MultipleChannelCalculator.SingleChannelMeasurement[] FlattenResults(IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> values, RequestParams reqParams)
        {
            MultipleChannelCalculator.SingleChannelMeasurement[] ret = base.FlattenResults(values, reqParams);

            Log.Debug("Assigning correct mode channels to flattened vals");

            var modeidphases = new Dictionary<ValueDefinition, List<ModeIdMagTuple>>();
            var modefreqsperidphase = new Dictionary<Tuple<ValueDefinition, int>, double>();
            var usedvaldefs = new HashSet<ValueDefinition>();

            // Only channels with a parent are mode channels; amplitudes are collected per parent
            // and frequencies per (parent, mode id).
            foreach (var channel in ret)
            {
                if (channel.ValueDefinition.ParentValue != null)
                {
                    if (channel.ValueDefinition.Processing == AnalysisProcessing.ModeAmplitude)
                    {
                        // Magnitude is the sum of amplitude samples, with NaN passed through
                        // CoalesceNaN, divided by the range duration measured in steps of one
                        // targetfps sample period.
                        double mag = channel.Values.Select(t => t.Value.CoalesceNaN()).DefaultIfEmpty().Sum() / reqParams.timeRange.Duration(TimeSpan.TicksPerSecond / reqParams.targetfps);
                        modeidphases.GetOrCreate(channel.ValueDefinition.ParentValue, () => new List<ModeIdMagTuple>())
                            .Add(ModeIdMagTuple.Create(channel.ValueDefinition.PhaseNumber, mag));
                    }
                    else
                    {
                        if (channel.ValueDefinition.Processing == AnalysisProcessing.ModeFrequency)
                        {
                            // Mean of the non-NaN frequency samples; a channel with none gets NaN.
                            double avgfreq = channel.Values.Select(t => t.Value).Where(v => !v.IsNaN()).DefaultIfEmpty(double.NaN).Average();
                            modefreqsperidphase[Tuple.Create(channel.ValueDefinition.ParentValue, channel.ValueDefinition.PhaseNumber)] = avgfreq;
                        }
                    }
                }
            }
            var modeIds_selectedPhases = new Dictionary<Tuple<ValueDefinition, int>, int>();
            var topfreqs = new HashSet<double>();
            foreach (var kvpModeIds in modeidphases)
            {
                // Sorting by negated magnitude puts the strongest mode of each parent first.
                kvpModeIds.Value.Sort(t => -t.Magnitude);
                var maxMagMode = kvpModeIds.Value.First();
                // Modes reaching 75% of the strongest magnitude count as dominant. Example:
                // magnitudes 10, 8 and 3 give a threshold of 7.5, so the first two are dominant.
                double maxedout = maxMagMode.Magnitude * 0.75;
                topfreqs.Clear();
                // Because the list is sorted, the loop stops at the first mode below the
                // threshold; the dominant frequencies are stored rounded to 2 decimals.
                for (int i = 0; i < kvpModeIds.Value.Count && kvpModeIds.Value[i].Magnitude >= maxedout; i++)
                {
                    var freq = modefreqsperidphase[Tuple.Create(kvpModeIds.Key, kvpModeIds.Value[i].ModeId_PhaseNo)];
                    topfreqs.Add(freq.Round(2));
                }
                foreach (var tuple in kvpModeIds.Value)
                {

                    var alwaysTrue = tuple.Magnitude >= maxedout;
                    var alwaysFalse = tuple.Magnitude >= maxedout;
                    var phaseMagTuple = Tuple.Create(kvpModeIds.Key, tuple.ModeId_PhaseNo);
                    var freq = modefreqsperidphase[phaseMagTuple];
                    // A weaker mode is also promoted when its frequency lies within 0.15 of a
                    // dominant one. Example: 0.58 against a dominant 0.50 gives a difference of
                    // 0.08, so it is promoted.
                    if (!alwaysTrue && !freq.IsNaNOrInfinite() && !alwaysFalse && topfreqs.Any(f => Math.Abs(freq - f) < 0.15))
                    {
                        alwaysTrue = true;
                    }
                    // Category 0 marks dominant or promoted modes, 2 marks modes without a usable
                    // frequency, and 1 marks the rest.
                    modeIds_selectedPhases[Tuple.Create(kvpModeIds.Key, tuple.ModeId_PhaseNo)] = alwaysTrue ? 0 : (freq.IsNaN()) ? 2 : 1;
                }
            }

            // The key is built before PhaseNumber is overwritten, and mode_id saves the original
            // id. Reversing these steps would lose the mode id and miss the dictionary entries.
            // The ValueDefinition objects are changed in place.
            foreach (var channel in ret)
            {
                if (AnalysisQuantityExt.IsProny(channel.ValueDefinition.Processing))
                {
                    var key = Tuple.Create(channel.ValueDefinition.ParentValue, channel.ValueDefinition.PhaseNumber);

                    channel.ValueDefinition.CustomProps["mode_medianfreq"] = modefreqsperidphase[key];
                    channel.ValueDefinition.CustomProps["mode_id"] = channel.ValueDefinition.PhaseNumber;
                    channel.ValueDefinition.PhaseNumber = modeIds_selectedPhases[key];
                    usedvaldefs.Add(channel.ValueDefinition);
                }
            }

            // A channel is kept only if at least one requested definition exists. Non-Prony
            // channels pass on that alone, and Prony channels must match a requested mode quantity
            // through IsSameModePronyQuantity.
            var requestedDefinitions = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams,
                reqParams.RequestedDefinitions).ToList();
            ret = ret.Where(f => requestedDefinitions.Any(d => !AnalysisQuantityExt.IsProny(f.ValueDefinition.Processing) || IsSameModePronyQuantity(d, f.ValueDefinition))).ToArray();

            // add channels that generated but were empty
            List<MultipleChannelCalculator.SingleChannelMeasurement> res = null;
            // Requested Prony definitions with no matching relabelled channel get an empty series,
            // so the graph still shows them. The placeholders are put in front, and the sort below
            // sets the final order.
            foreach (var requestedDef in DefaultValDefsProvider.DefaultCreateValueDefs(reqParams, reqParams.RequestedDefinitions))
            {
                if (AnalysisQuantityExt.IsProny(requestedDef.Processing) && !usedvaldefs.Contains(requestedDef))
                {
                    res = res ?? new List<MultipleChannelCalculator.SingleChannelMeasurement>();
                    res.Add(new MultipleChannelCalculator.SingleChannelMeasurement(requestedDef,
                        ListIndexable<TimestampedValue>.Empty));
                }
            }
            if (res != null)
            {
                res.AddRange(ret);
                ret = res.ToArray();
                res = null;
            }

            // GetOrder runs after relabelling, so a Prony channel's position depends on its
            // category, not its original mode id.
            ret.Sort(f => GetOrder(f.ValueDefinition));
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Sorted:");
                foreach (var de in ret)
                {
                    Log.Debug(de.ValueDefinition, " ORDER ", GetOrder(de.ValueDefinition));
                }
            }
            return ret;
        }

        /// <summary>
        /// Sort key. A plain channel gets its quantity block. A Prony channel gets its parent's
        /// block plus (PhaseNumber + 1) * 10 plus the offset of its processing from ModeAmplitude.
        /// Example: a ModeAmplitude channel in category 0 under a Frequency parent gives 2000 + 10
        /// + 1 = 2011, which sorts after the plain Frequency channel at 2000.
        /// </summary>
        private int GetOrder(ValueDefinition valueDefinition)
        {
            if (!AnalysisQuantityExt.IsProny(valueDefinition.Processing))
            {
                return GetQuantityOrder(valueDefinition.Quantity);
            }
            // Assumes a Prony definition always has a ParentValue.
            return GetQuantityOrder(valueDefinition.ParentValue.Quantity) +
                   (valueDefinition.PhaseNumber + 1)*10 + GetPronyModeOrder(valueDefinition.Processing);
        }

        /// <summary>
        /// ModeAmplitude maps to 1; the other mode processings follow their enum distance from it.
        /// </summary>
        private int GetPronyModeOrder(AnalysisProcessing processing)
        {
            return (int)processing - (int)AnalysisProcessing.ModeAmplitude + 1;
        }

        /// <summary>
        /// Fixed blocks of 1000 for the common quantities; any other quantity uses its enum value
        /// times 1000.
        /// </summary>
        private int GetQuantityOrder(QuantityType q)
        {
            switch (q)
            {
                case QuantityType.Phasor:
                    return 1000;
                case QuantityType.Frequency:
                    return 2000;
                case QuantityType.RoCoF:
                    return 3000;

                // Angle and magnitude share one block, so their channels are ordered only by the
                // Prony part of the key.
                case QuantityType.Angle:
                case QuantityType.Magnitude:
                    return 4000;
                default:
                    return (int)q*1000;
            }
        }

        /// <summary>
        /// Aggregate counterpart of the relabelling in FlattenResults, changing aggregates.Channels
        /// in place. Each channel value must be a ScalarAggregateValues, or the cast throws.
        /// </summary>
        private void MoveChannelsToCorrectNodeGraphs(CachedResults aggregates, RequestParams reqParams)
        {

            Log.Debug("Assigning correct mode channels to aggregates");

            var modeidphases = new Dictionary<ValueDefinition, List<ModeIdMagTuple>>();
            var modefreqsperidphase = new Dictionary<Tuple<ValueDefinition, int>, double>();
            var usedvaldefs = new HashSet<ValueDefinition>();
            foreach (var aggregateChannel in aggregates.Channels)
            {
                if (aggregateChannel.ValueDefinition.ParentValue != null)
                {
                    if (aggregateChannel.ValueDefinition.Processing == AnalysisProcessing.ModeAmplitude)
                    {
                        // Sums the average of each aggregate bucket and divides by the range
                        // duration in whole seconds.
                        double mag = aggregateChannel.Values.Select(t => ((ScalarAggregateValues)t).Avg.CoalesceNaN()).DefaultIfEmpty().Sum() / reqParams.timeRange.Duration(TimeSpan.TicksPerSecond);
                        modeidphases.GetOrCreate(aggregateChannel.ValueDefinition.ParentValue, () => new List<ModeIdMagTuple>())
                            .Add(ModeIdMagTuple.Create(aggregateChannel.ValueDefinition.PhaseNumber, mag));
                    }
                    else
                    {
                        if (aggregateChannel.ValueDefinition.Processing == AnalysisProcessing.ModeFrequency)
                        {
                            // Frequency here is the median of the non-NaN bucket averages, NaN if
                            // none, while the flattened path uses the mean.
                            double avgfreq = aggregateChannel.Values.Select(t => ((ScalarAggregateValues)t).Avg).Where(v => !v.IsNaN()).DefaultIfEmpty(double.NaN).Median();
                            modefreqsperidphase[Tuple.Create(aggregateChannel.ValueDefinition.ParentValue, aggregateChannel.ValueDefinition.PhaseNumber)] = avgfreq;
                        }
                    }
                }
            }

            var modeIds_selectedPhases = new Dictionary<Tuple<ValueDefinition, int>, int>();
            var topfreqs = new HashSet<double>();
            foreach (var kvpModeIds in modeidphases)
            {
                kvpModeIds.Value.Sort(t => -t.Magnitude);
                // Same 75% dominance threshold and 0.15 frequency tolerance as in FlattenResults.
                double maxedout = kvpModeIds.Value.First().Magnitude*0.75;
                topfreqs.Clear();
                for (int i = 0; i < kvpModeIds.Value.Count && kvpModeIds.Value[i].Magnitude >= maxedout; i++)
                {
                    var freq = modefreqsperidphase[Tuple.Create(kvpModeIds.Key, kvpModeIds.Value[i].ModeId_PhaseNo)];
                    topfreqs.Add(freq.Round(2));
                }
                foreach (var tuple in kvpModeIds.Value)
                {

                    var alwaysTrue = tuple.Magnitude >= maxedout;
                    var phaseMagTuple = Tuple.Create(kvpModeIds.Key, tuple.ModeId_PhaseNo);
                    var freq = modefreqsperidphase[phaseMagTuple];
                    if (!alwaysTrue && !freq.IsNaNOrInfinite() && topfreqs.Any(f => Math.Abs(freq - f) < 0.15))
                    {
                        alwaysTrue = true;
                    }
                    // The same 0/1/2 categories as the flattened path.
                    modeIds_selectedPhases[Tuple.Create(kvpModeIds.Key, tuple.ModeId_PhaseNo)] = alwaysTrue ? 0 : (modefreqsperidphase[phaseMagTuple].IsNaN()) ? 2 : 1;
                }
            }

            foreach (var aggregateChannel in aggregates.Channels)
            {
                if (AnalysisQuantityExt.IsProny(aggregateChannel.ValueDefinition.Processing))
                {
                    var key = Tuple.Create(aggregateChannel.ValueDefinition.ParentValue, aggregateChannel.ValueDefinition.PhaseNumber);

                    aggregateChannel.ValueDefinition.CustomProps["mode_medianfreq"] = modefreqsperidphase[key];
                    aggregateChannel.ValueDefinition.CustomProps["mode_id"] = aggregateChannel.ValueDefinition.PhaseNumber;
                    aggregateChannel.ValueDefinition.PhaseNumber = modeIds_selectedPhases[key];
                    usedvaldefs.Add(aggregateChannel.ValueDefinition);
                }
            }

            // Unlike FlattenResults, only Prony channels are removed when unmatched; non-Prony
            // aggregate channels are always kept. Empty placeholders come from these same
            // definitions.
            var requestedDefinitions = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams,
                reqParams.RequestedDefinitions).ToList();
            // remove not requested yet
            aggregates.Channels.RemoveAll(f => AnalysisQuantityExt.IsProny(f.ValueDefinition.Processing) && !requestedDefinitions.Any(d => IsSameModePronyQuantity(d,f.ValueDefinition)));
            // add channels that generated but were empty
            foreach (var requestedDef in requestedDefinitions)
            {
                if (AnalysisQuantityExt.IsProny(requestedDef.Processing) && !usedvaldefs.Contains(requestedDef))
                {
                    aggregates.Channels.Add(new AggregateChannel(ListIndexable<WeightedTimestampedAggregateValues>.Empty,
                        requestedDef));
                }
            }

            aggregates.Channels.Sort(c => GetOrder(c.ValueDefinition));

            if (Log.IsDebugEnabled)
            {
                Log.Debug("Sorted:");
                foreach (var ch in aggregates.Channels)
                {
                    Log.Debug(ch.ValueDefinition, " ORDER ", GetOrder(ch.ValueDefinition));
                }
            }
        }



        /// <summary>
        /// Narrows RequestedDefinitions to the selected mode channels before base graph building,
        /// so only those are shown rather than every enumerated mode id.
        /// </summary>
        protected override List<Graph> TransformFlattenedArraysToGraphs(RequestParams reqParams,
            IList<MultipleChannelCalculator.SingleChannelMeasurement> flattened,
            Func<ValueDefinition, string> customNameProvider = null,
            Func<ValueDefinition, string> customChNameProvider = null)
        {
            reqParams.RequestedDefinitions.Clear();
            reqParams.RequestedDefinitions.AddRange(YieldPronyDefs(reqParams, false));

            return base.TransformFlattenedArraysToGraphs(reqParams, flattened, customNameProvider, customChNameProvider);
        }

        /// <summary>
        /// The requested definitions must be replaced before MoveChannelsToCorrectNodeGraphs, which
        /// filters and pads channels against them.
        /// </summary>
        protected override GraphResults TransformAggregatesToGraphs(RequestParams reqParams,
            CachedResults aggregateData,
            Func<ValueDefinition, string> customNameProvider = null,
            Func<ValueDefinition, string> customChNameProvider = null)
        {
            reqParams.RequestedDefinitions.Clear();
            reqParams.RequestedDefinitions.AddRange(YieldPronyDefs(reqParams, false));

            MoveChannelsToCorrectNodeGraphs(aggregateData, reqParams);

            return base.TransformAggregatesToGraphs(reqParams, aggregateData, customNameProvider, customChNameProvider);
        }

        /// <summary>
        /// Definition factory for validation: every mode id for each base channel.
        /// </summary>
        private IEnumerable<ValueDefinition> CreatePronyDefs(RequestParams reqparams)
        {
            var realRes = YieldPronyDefs(reqparams, true).ToList();
            // When enabled, each (parent, mode id) group that lacks an amplitude or a phase
            // definition gets one added. The groups come from the list before any additions, so
            // added entries are not grouped again.
            if (_options.AlwaysIncludePhaseAndAmp)
            {
                foreach (var grouppedData in realRes.Where(d => d.Processing.IsProny()).ToMutableLookup(d => Tuple.Create(d.ParentValue, d.PhaseNumber)))
                {
                    if (!grouppedData.Value.Any(vd => vd.Processing == AnalysisProcessing.ModeAmplitude))
                    {
                        realRes.Add(new ValueDefinition()
                        {
                            ParentValue = grouppedData.Value[0].ParentValue,
                            Processing = AnalysisProcessing.ModeAmplitude,
                            PhaseNumber = grouppedData.Key.Second,
                        });
                    }
                    if (!grouppedData.Value.Any(vd => vd.Processing == AnalysisProcessing.ModePhase))
                    {
                        realRes.Add(new ValueDefinition()
                        {
                            ParentValue = grouppedData.Value[0].ParentValue,
                            Processing = AnalysisProcessing.ModePhase,
                            PhaseNumber = grouppedData.Key.Second,
                        });
                    }
                }
            }
            return realRes;
        }

        /// <summary>
        /// Lazy iterator, so name parsing and any ArgumentException from GetModeQuantityByName
        /// happen on enumeration, not on the call. Without expansion, each selected mode name
        /// becomes one definition per base channel, with PhaseNumber 0 for "md" names and 1 for the
        /// others.
        /// </summary>
        private IEnumerable<ValueDefinition> YieldPronyDefs(RequestParams reqparams, bool enumerateAllModes)
        {
            var basedefs = GetDefinitions(reqparams).ToList();
            var modedefs = reqparams.modechannels.Select(GetModeQuantityByName).ToList();
            // Only "me_src" and "me_dcblk" produce non-Prony entries. If nothing else is selected,
            // only the base definitions are returned, without the quality wrapper.
            bool noProny = !modedefs.Any(m => m.First.IsProny());
            if (noProny)
            {
                foreach (var def in basedefs)
                {
                    yield return def;
                }
            }
            else
            {
                if (enumerateAllModes)
                {
                    // Frequency and amplitude are always added because relabelling needs both for
                    // every mode id.
                    var selectedProps = modedefs.Select(d => d.First).Where(d => d.IsProny()).ToList();
                    if (!selectedProps.Contains(AnalysisProcessing.ModeFrequency))
                    {
                        selectedProps.Add(AnalysisProcessing.ModeFrequency);
                    }
                    if (!selectedProps.Contains(AnalysisProcessing.ModeAmplitude))
                    {
                        selectedProps.Add(AnalysisProcessing.ModeAmplitude);
                    }
                    // Mode ids run from 0 to ((order / 2) + 2) * 3 - 1, with the count limited to
                    // 8..200. Example: order 40 gives 66 ids, and order 200 would give 306,
                    // reduced to 200. The base value and the quality entry are added once with id
                    // 0, and the list is ordered by id, then by processing.
                    modedefs = Enumerable.Range(0, (((reqparams.order / 2) + 2 ) * 3).LimitTo(8, 200))
                        .SelectMany(t => selectedProps.Select(p => Tuple.Create(p, t))).Concat(new[] { Tuple.Create(AnalysisProcessing.ValueItself, 0)}).Concat(new[] { Tuple.Create(AnalysisProcessing.LocalizedQuality, 0) }).Distinct().OrderBy(p => GetOrder(p.Second)).ThenBy(p => GetOrder(p.First)).ToList();
                }

                foreach (var def in basedefs)
                {
                    foreach (var modedef in modedefs)
                    {
                        // A LocalizedQuality entry becomes a wrapper whose parent is the base
                        // definition; any other non-Prony entry yields the base definition itself.
                        if (!modedef.First.IsProny())
                        {
                            if (modedef.First == AnalysisProcessing.LocalizedQuality)
                            {
                                yield return new ValueDefinition()
                                {
                                    ParentValue = def,
                                    Processing = AnalysisProcessing.LocalizedQuality,
                                };
                            }
                            else
                            {
                                yield return def;
                            }
                            continue;
                        }
                        var valdef = new ValueDefinition()
                        {
                            ParentValue = def,
                            Processing = modedef.First,
                            PhaseNumber = modedef.Second,
                        };
                        yield return valdef;
                    }
                }
            }
        }

        /// <summary>
        /// Puts the base value, quality and frequency first within a mode id; other processings use
        /// their enum value.
        /// </summary>
        private int GetOrder(AnalysisProcessing first)
        {
            if (first == AnalysisProcessing.ValueItself) return 0;
            if (first == AnalysisProcessing.LocalizedQuality) return 1;
            if (first == AnalysisProcessing.ModeFrequency) return 2;
            return (int)first;
        }

        /// <summary>
        /// Mode ids order by their own value.
        /// </summary>
        private int GetOrder(int phaseNo)
        {
            return phaseNo;
        }



        /// <summary>
        /// Names must have at least 5 characters and start with "me", "md" or "mo". The second
        /// character picks the number: 'd' gives 0 and anything else gives 1. Example: "md_freq"
        /// returns (ModeFrequency, 0) and "me_amp" returns (ModeAmplitude, 1). Unknown names throw
        /// ArgumentException.
        /// </summary>
        private Tuple<AnalysisProcessing, int> GetModeQuantityByName(string name)
        {
            // me/md . _amp/_pha/_freq . ID
            if (name.Length < 5 || (!name.StartsWith("me") && !name.StartsWith("md") && !name.StartsWith("mo")))
            {
                throw new ArgumentException("Unknown mode quantity: " + name);
            }
            // The two fixed names are checked before the suffixes and always return number 0.
            if (name == "me_src")
            {
                return Tuple.Create(AnalysisProcessing.ValueItself, 0);
            }
            if (name == "me_dcblk")
            {
                return Tuple.Create(AnalysisProcessing.LocalizedQuality, 0);
            }
            int dq = name[1] == 'd' ? 0 : 1;
            if (name.EndsWith("_freq"))
            {
                return Tuple.Create(AnalysisProcessing.ModeFrequency, dq);
            }
            if (name.EndsWith("_damp"))
            {
                return Tuple.Create(AnalysisProcessing.ModeDamping, dq);
            }
            if (name.EndsWith("_zeta"))
            {
                return Tuple.Create(AnalysisProcessing.ModeDampingRatio, dq);
            }
            if (name.EndsWith("_amp"))
            {
                return Tuple.Create(AnalysisProcessing.ModeAmplitude, dq);
            }
            if (name.EndsWith("_pha"))
            {
                return Tuple.Create(AnalysisProcessing.ModePhase, dq);
            }
            if (name.EndsWith("_en"))
            {
                return Tuple.Create(AnalysisProcessing.ModeEnergy, dq);
            }
            throw new ArgumentException("Unknown mode quantity: " + name);
        }

        /// <summary>
        /// Value pair of a mode id and its normalised magnitude, stored in lists that are sorted by
        /// magnitude during relabelling; ToString serves debug output.
        /// </summary>
        private struct ModeIdMagTuple
        {
            public int ModeId_PhaseNo { get; set; }
            public double Magnitude { get; set; }

            public static ModeIdMagTuple Create(int phaseNo, double mag)
            {
                return new ModeIdMagTuple(){ModeId_PhaseNo = phaseNo, Magnitude = mag};
            }

            public override string ToString()
            {
                return string.Format("Id{0} Mag={1}", ModeId_PhaseNo, Magnitude);
            }


        }
    }
}
