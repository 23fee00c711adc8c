/*
 * Turns trend requests for phasor measurement units into chart data. ValidateParams has to run
 * first: it fills in the definitions, the UTC time range, the aggregate window and the return
 * flags on RequestParams, and GetGraphs reads those flags to choose between an XY chart,
 * avg/min/max aggregate graphs or full-rate graphs. Each path builds TrendDataGeneratorSettings
 * from the request and gets a data generator through the provider given to the constructor. It
 * then groups the resulting series so that one graph holds one quantity across PMUs, with one unit
 * prefix and a shared Y range per graph. GetHistograms takes graphs that were already built and
 * reads the full-rate values again to fill bins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    /// Most members are virtual or protected, so a subclass can change how values are fetched,
    /// flattened, grouped and named while keeping the validate-then-GetGraphs flow.
    /// </summary>
    public class TrendGraph : ITrendGraph
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TrendGraph));
        /// <summary>
        /// Used only by GetAggrName(string). Any abbreviation other than these three throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> _aggregateNames = new Dictionary<string, string>
        {
            { "avg", "Average" },
            { "min", "Minimum" },
            { "max", "Maximum" }
        };

        /// <summary>
        /// GetAggrAbbrev and GetAggrName index these arrays by the integer value of an
        /// IntervalType, so position 0, 1 and 2 decide what each enum value maps to. The XY path
        /// labels its channels with index 0, "avg".
        /// </summary>
        public static readonly IIndexable<string> AggrAbbrevs = new[] { "avg", "min", "max" }.AsIndexable();
        public static readonly IIndexable<string> AggrNames = new[] { "Average", "Minimum", "Maximum" }.AsIndexable();

        /// <summary>
        /// Holds the raw request fields (lower-case members) together with the values
        /// ValidateParams derives from them (the DateTime, range and definition members). As
        /// IBasicGeneratorSettings, RefPmu and Pmus expose refdev and devices.
        /// </summary>
        public class RequestParams : Obtarel.Pmu.Entities.RepoInterfaces.IBasicGeneratorSettings
        {
            public readonly List<CustomPmuLink> PowerLines = new List<CustomPmuLink>();
            public readonly List<C37powerLine> C37PowerLines = new List<C37powerLine>();
            /// <summary>
            /// ValidateParams sets these three flags. GetGraphs checks returnXyChart first, then
            /// returnMinMaxAvg, and otherwise returns full-rate graphs.
            /// </summary>
            public bool returnMinMaxAvg;
            public bool returnFullFps;
            public bool returnXyChart;

            /// <summary>
            /// 0 means no reference PMU. ValidateParams resets refdev to 0 when the value is not
            /// one of the requested devices.
            /// </summary>
            public int refdev { get; set; }
            public int[] devices { get; set; }
            public string[] channels { get; set; }
            public string[] modechannels { get; set; }
            /// <summary>
            /// Raw strings that ValidateParams parses with TryParse. Only StartDateTime and
            /// EndDateTime are read after validation.
            /// </summary>
            public string startTime { get; set; }
            public string endTime { get; set; }
            /// <summary>
            /// When true, ValidateParams still requires both strings to parse, but then replaces
            /// the range with the last 900 seconds.
            /// </summary>
            public bool online { get; set; }
            public bool hist { get; set; }
            /// <summary>
            /// 0 selects CurrentAngleRef.Absolute. Any other value selects RelativeToReferencePmu.
            /// </summary>
            public int irel { get; set; }

            /// <summary>
            /// Only the value 1 turns on IncludeInvalidGps in the generator settings. The same test
            /// applies to nocomp.
            /// </summary>
            public int gps { get; set; }
            /// <summary>
            /// 1 to 4 select phasor reference phase 0 to 3, and 5 selects the Positive vector type.
            /// ValidateParams rejects values above 5, and 0 or less leaves RefVector and RefPhase
            /// as they are.
            /// </summary>
            public int refph { get; set; }
            public int zo { get; set; }
            public int he { get; set; }
            /// <summary>
            /// Any nonzero value means per-unit voltage (see IsVoltagePerUnit).
            /// </summary>
            public int pu { get; set; }
            public int nocomp { get; set; }
            /// <summary>
            /// Any nonzero value forces full-rate data, whatever the length of the range.
            /// </summary>
            public int fullfps { get; set; }
            /// <summary>
            /// Passed on as TargetExportFps only when url or modechannels is given. Otherwise the
            /// generator receives null.
            /// </summary>
            public int targetfps { get; set; }
            /// <summary>
            /// A window length in seconds. ValidateParams turns 0 into null and uses the value only
            /// if it is above 0, at most 3600 and less than half the range.
            /// </summary>
            public int? aggrlen { get; set; }
            public int order { get; set; }
            public int fetype { get; set; }
            public int win { get; set; }
            public int decim { get; set; }
            public int unfilt { get; set; }
            public string url { get; set; }
            /// <summary>
            /// Zoom box for XY charts. It applies only when all four values are set, both when
            /// filtering points and when choosing number formatting.
            /// </summary>
            public float? zxf { get; set; }
            public float? zxt { get; set; }
            public float? zyf { get; set; }
            public float? zyt { get; set; }
            /// <summary>
            /// The value 1 asks for an XY chart, and ValidateParams then requires exactly two
            /// channels.
            /// </summary>
            public int xy { get; set; }
            /// <summary>
            /// Semicolon-separated entries of the form quantity(pmuId,pmuId). The literal "null"
            /// counts as absent.
            /// </summary>
            public string invert { get; set; }
            /// <summary>
            /// "min,delta,max", with an optional fourth part "c" for cumulative output. Empty or
            /// "null" keeps the default bins.
            /// </summary>
            public string histrange { get; set; }

            public TrendPronySettings PronyOptions { get; set; } = new TrendPronySettings();

            /// <summary>
            /// A private field rather than a readonly one, so that DeepCopy can give the copy its
            /// own list. ValidateParams appends to it.
            /// </summary>
            private List<ValueDefinition> _defs = new List<ValueDefinition>();
            public List<ValueDefinition> RequestedDefinitions => _defs;

            private List<ValueDefinition> _definitionsToInvert = new List<ValueDefinition>();
            public List<ValueDefinition> DefinitionsToInvert => _definitionsToInvert;


            /// <summary>
            /// Set by ValidateParams, as UTC.
            /// </summary>
            public DateTime StartDateTime { get; set; }
            public DateTime EndDateTime { get; set; }
            /// <summary>
            /// Window length in ticks, derived in ValidateParams. GetAggregateValues converts it
            /// back to seconds.
            /// </summary>
            public long aggregateWindowSize;
            public CurrentAngleRef CurrentAngleRef { get; set; }
            public int? RefPhase { get; set; }
            public AnalysisVectorType RefVector { get; set; }

            public int RefPmu
            {
                get { return refdev; }
            }

            public IEnumerable<int> Pmus
            {
                get { return devices; }
            }

            /// <summary>
            /// Used for logging. It shows devices, channels and the parsed range, not the raw
            /// strings.
            /// </summary>
            public override string ToString()
            {
                return "Devices {0}, Channels {1}, From {2:yyyy-MM-dd HH:mm:ss}, To {3:yyyy-MM-dd HH:mm:ss}".FormatWith(devices.StringJoin(), channels.StringJoin(), StartDateTime, EndDateTime);
            }

            /// <summary>
            /// Joins into one string the fields that change the output, including the range in
            /// ticks rather than the raw strings. Zoom bounds are appended only when xyZoom is
            /// true, because zoom changes only XY results. The result is lower-cased, so the key
            /// ignores case.
            /// </summary>
            public string GetCachingKey(bool xyZoom = false)
            {
                var key = $"d{devices.StringJoin()};c{channels.StringJoin()},ref{refdev},rng{StartDateTime.Ticks}-{EndDateTime.Ticks},gps:{gps},hist:{hist},pu{pu},zo{zo},nc{nocomp},ff{fullfps},aggr{aggrlen},xy{xy}";
                if (xyZoom)
                {
                    key += $"zm{zxf}:{zxt}:{zyf}:{zyt}";
                }
                return key.ToLowerInvariant();
            }

            /// <summary>
            /// True for any nonzero pu, including negative values.
            /// </summary>
            public bool IsVoltagePerUnit => pu != 0;

            /// <summary>
            /// Copied from the user restrictions at the end of ValidateParams.
            /// CreateDataGeneratorSettings adds its items into the settings.
            /// </summary>
            public int[] HideCurrentForPmus { get; set; }

            /// <summary>
            /// UTC start and end ticks, set by ValidateParams. Data fetching and the X range of
            /// each graph use this, not the DateTime properties.
            /// </summary>
            public Range<long> timeRange;

            /// <summary>
            /// A copy with its own definition lists, so a caller may change the copy's definitions;
            /// arrays and power lines are shared.
            /// </summary>
            public RequestParams DeepCopy()
            {
                // MemberwiseClone copies every field by reference. The next two lines replace only
                // the two definition lists.
                var copy = (RequestParams)MemberwiseClone();
                // Each requested definition is cloned, but the invert list gets new list storage
                // holding the same definition objects.
                copy._defs = _defs.Select(d => d.Clone()).ToList();
                copy._definitionsToInvert = _definitionsToInvert.ToList();
                return copy;
            }
        }

        /// <summary>
        /// Two definitions are equal when quantity, property, phase, vector type, processing and
        /// parent match. PmuId is not compared, so grouping with this comparer puts the same
        /// quantity from different PMUs into one graph.
        /// </summary>
        public class ComparerByQuantityPhase : IEqualityComparer<ValueDefinition>
        {
            public static readonly ComparerByQuantityPhase Instance = new ComparerByQuantityPhase();

            public bool Equals(ValueDefinition x, ValueDefinition y)
            {
                // Two nulls are equal, and null never equals a non-null definition.
                if (x == null)
                {
                    return y == null;
                }
                if (y == null)
                {
                    return false;
                }
                // The static object.Equals on ParentValue handles a null on either side before it
                // calls the instance Equals.
                return x.Quantity == y.Quantity
                      && x.Property == y.Property
                      && x.PhaseNumber == y.PhaseNumber
                      && x.VectorType == y.VectorType
                      && x.Processing == y.Processing
                      && Equals(x.ParentValue, y.ParentValue);
            }

            /// <summary>
            /// Mixes the same five fields that Equals compares. ParentValue adds only whether it is
            /// null, so equal definitions still get equal hashes while different parents may
            /// collide. The multiplication overflows silently in the default unchecked context.
            /// </summary>
            public int GetHashCode(ValueDefinition obj)
            {
                int hash = 5001539;
                hash = hash*17 ^ obj.Quantity.GetHashCode();
                hash = hash*17 ^ obj.PhaseNumber.GetHashCode();
                hash = hash*17 ^ obj.Property.GetHashCode();
                hash = hash*17 ^ obj.VectorType.GetHashCode();
                hash = hash*17 ^ obj.Processing.GetHashCode();
                if (obj.ParentValue != null)
                {
                    hash ^= 23;
                }
                return hash;
            }
        }

        protected readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Not readonly because SetProfiler replaces it. Every profiled phase calls it inside a
        /// using block, so the delegate must not be null.
        /// </summary>
        protected Func<string, IDisposable> _profilerFn;
        protected readonly TrendDataGeneratorProvider _trendGenProvider;
        protected readonly IValueDefsProvider _valueDefsProvider;
        protected readonly ServerTrendSettings _trendSettings;

        /// <summary>
        /// When set, ValidateParams skips both the per-device access check and the clamping of
        /// dates to the allowed range.
        /// </summary>
        public bool DoNotCheckDevicesOrTimestamps { get; set; }

        protected IRepoFactory RepoFactory
        {
            get { return _repoFactory; }
        }

        /// <summary>
        /// Only repoFactory and trendSettings are required. Every other dependency falls back to a
        /// default built here.
        /// </summary>
        public TrendGraph(IRepoFactory repoFactory,
            ServerTrendSettings trendSettings,
            TrendDataGeneratorProvider trendGenProvider = null,
            IValueDefsProvider valueDefsProvider = null,
            IModeCache modeCache = null,
            Func<ValueDefinition, EstimationSettings> estSettingProvider = null,
            Func<string, IDisposable> profilerFn = null)
        {
            _repoFactory = repoFactory;
            _trendSettings = trendSettings;

            // Set before the generator provider, whose default lambda passes this provider to
            // every TrendDataGenerator it creates.
            _valueDefsProvider = valueDefsProvider ?? new DefaultValDefsProvider();

            //TrendDataGeneratorProvider - our customization point
            //TrendDataGenerator is a set of measurement generators and transformations that produce graphs
            _trendGenProvider = trendGenProvider ??
                                new TrendDataGeneratorProvider((sett, prof) => new TrendDataGenerator(_repoFactory, 
                                    sett,
                                    _valueDefsProvider,
                                    estSettingProvider,
                                    modeCache,
                                    prof));
            // Without a profiler, each profiled phase is timed by a DebugStopwatch named after
            // that phase.
            _profilerFn = profilerFn ?? (s => new DebugStopwatch(s));
        }

        public virtual void SetProfiler(Func<string, IDisposable> profiler)
        {
            _profilerFn = profiler;
        }

        /// <summary>
        /// Relies on flags that ValidateParams sets. Full-rate graphs never use the aggregate
        /// cache, so they report 0 percent from cache.
        /// </summary>
        public virtual GraphResults GetGraphs(RequestParams reqParams, Func<bool> cancelRequested)
        {
            if (reqParams.returnXyChart)
            {
                return GetXyGraphs(reqParams, cancelRequested);
            }
            else
            {
                if (reqParams.returnMinMaxAvg)
                {
                    return GetAggregateGraphsFull(reqParams, cancelRequested);
                }
                else
                {
                    return new GraphResults
                    {
                        Graphs = GetActualGraphs(reqParams),
                        PercentFromCache = 0
                    };
                }
            }
        }

        /// <summary>
        /// Builds one histogram per non-min/max channel of each time-series graph, feeds every
        /// full-rate sample into the matching histogram, then converts each histogram into a
        /// channel with "%" on the Y axis. Empty input, an XY request or a cancellation at any
        /// check returns an empty list.
        /// </summary>
        public List<Graph> GetHistograms(RequestParams reqParams, Range<long> timeRange, IList<Graph> timeSeries, bool fullFps, Func<bool> cancelRequested)
        {
            if (timeSeries.Count == 0 || reqParams.returnXyChart)
            {
                return new List<Graph>();
            }

            using (_profilerFn("GetHistograms"))
            {
                var histograms = new List<Tuple<IGraph, List<Tuple<HistogramCalculator.CalculatorState, IChannel>>>>();
                // The copy lets the overrides below force full-rate values without changing the
                // caller's request. Its definition list is cloned, so the generator sees the same
                // definitions.
                reqParams = reqParams.DeepCopy();
                reqParams.fullfps = 1;
                reqParams.returnFullFps = true;
                // targetfps reaches the generator only when url or modechannels is set (see
                // CreateDataGeneratorSettings).
                reqParams.targetfps = 50;
                reqParams.returnMinMaxAvg = false;
                //create all objects for calculation
                foreach (var graph in timeSeries)
                {
                    // By default each graph gets 61 bins over its own Y axis range, and values
                    // outside that range are not given a bin.
                    HistogramCalcOptions histOptions = HistogramCalcOptions.Default;
                    var yrange = graph.YAxisRange;
                    int intervalCount = 61;
                    if (cancelRequested())
                    {
                        return new List<Graph>();
                    }

                    //parse and check histrange options
                    if (!string.IsNullOrEmpty(reqParams.histrange) && reqParams.histrange != "null")
                    {
                        var parts = reqParams.histrange.Split(',');
                        //parts.Length is either 3 or 4
                        if (parts.Length >= 3)
                        {
                            double min = yrange.Start;
                            double max = yrange.End;
                            double delta = 1;
                            // AllowDecimalPoint alone rejects a leading minus sign, so a negative
                            // min fails to parse and the graph's own range stays. A failed parse
                            // leaves yrange and intervalCount unchanged, because they are assigned
                            // only inside the if.
                            if (double.TryParse(parts[0], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out min)
                            && double.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out delta)
                            && double.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out max)
                            && max > 0 && max > min && delta > 0 && delta < max - min)
                            {
                                yrange = new Range<double>(min, max);
                                intervalCount = 1 + (int) Math.Round((max - min)/delta);

                                Log.Info("Using user specified histogram range: {0}, delta = {1} ({2} intervals)".FormatWith(yrange, delta, intervalCount));
                                // With a user range, values outside the bins are counted in the
                                // last bin instead of being left out.
                                histOptions |= HistogramCalcOptions.PlaceValuesOutsideBinsIntoLastBin;
                            }
                        }
                        // The cumulative flag depends only on a fourth part "c" (in any case),
                        // even when the range parts did not pass the checks above.
                        if (parts.Length == 4 && parts.Last().ToLower() == "c")
                        {
                            histOptions |= HistogramCalcOptions.Cumulative;
                        }
                    }

                    // Each graph's bins depend only on its own range and count. Each channel then
                    // gets its own state over those bins.
                    var bins = HistogramCalculator.GenerateBins(yrange, intervalCount);

                    // Skips channels whose aggregate type is "min" or "max". Each remaining
                    // channel is paired with a fresh calculator state, so both histograms and
                    // channels keep their graph order.
                    histograms.Add(Tuple.Create((IGraph)graph, graph.Channels.Where(c => c.Aggr.Type != "min" && c.Aggr.Type != "max").Select(c => Tuple.Create(HistogramCalculator.StartProcessing(bins, histOptions), c)).ToList()));
                    foreach (var element in histograms)
                    {
                        Log.Info("Graph: ", element.First.ToString(), " - ", element.Second.Count, " histograms:");
                    }
                }

                //flatten all into a single list for convenience
                var histogramsFlat = new List<HistogramCalculator.CalculatorState>();
                // Orders the states channel-major: for 2 graphs with 2 channels each, the order is
                // g0c0, g1c0, g0c1, g1c1. The states are matched to m.Values by index, so every
                // graph needs at least as many channels as the first one, and this order must
                // match the generator's value order.
                int chanCount = histograms.FirstOrDefault().Second.Count;
                Log.Info("chancount: ", chanCount);
                for (var chanIdx = 0; chanIdx < chanCount; chanIdx++)
                {
                    foreach (var histRow in histograms)
                    {
                        histogramsFlat.Add(histRow.Second[chanIdx].First);
                    }
                }

                //process histograms
                foreach (var m in CreateDataGeneratorForFullFpsValues(reqParams).GetActualValues(timeRange))
                {
                    // A sample with a different value count stops the loop. Bins filled up to that
                    // point are kept, and the histograms are still produced.
                    if (m.Values.Length != histogramsFlat.Count)
                    {
                        Log.Info("m.Values.Length is ", m.Values.Length, " at ", m.Timestamp.ToDateTimeUtc());
                        break;
                    }
                    for (int i = 0; i < m.Values.Length; i++)
                    {
                        // A missing value is passed as NaN and is not assigned to a bin.
                        HistogramCalculator.ProcessSingleValue(histogramsFlat[i], m.Values[i].HasValue ? m.Values[i].Value : double.NaN);
                    }
                    if (cancelRequested())
                    {
                        return new List<Graph>();
                    }
                }

                //calculate distribution and create channels
                var resultHistograms = new List<Graph>();
                foreach (var histogramRow in histograms)
                {
                    var graph = histogramRow.First;
                    var channels = new List<IChannel>();
                    foreach (var c in histogramRow.Second)
                    {
                        var calcState = c.First;
                        var defChannel = c.Second;
                        // For aggregated data on "dtComm" graphs, seconds in the range that were
                        // never collected are added to totalCount as values outside the bins.
                        // Example: a 3600 s range with totalCount 3500 adds 100 to both counters.
                        // A negative gap is only logged.
                        if (!fullFps && graph.Name.StartsWith("dtComm"))
                        {
                            //fix wrongly aggregated relative data
                            double expectedSeconds = (reqParams.EndDateTime - reqParams.StartDateTime).TotalSeconds;
                            int actualSeconds = calcState.totalCount;
                            int missingSeconds = (int) (expectedSeconds - actualSeconds);
                            if (missingSeconds < 0)
                            {
                                Log.Warn("Dafuq, expectedSeconds: {0}, actualSeconds: {1}".FormatWith(expectedSeconds, actualSeconds));
                            }
                            else if (missingSeconds > 0)
                            {
                                Log.Info("{0} seconds were not collected, adding to histogram for graph {1}".FormatWith(missingSeconds, graph.Name));
                                calcState.totalCount += missingSeconds;
                                calcState.countOutsideBins += missingSeconds;
                            }
                        }

                        // Points whose X is NaN or infinite are dropped. The source channel's Id
                        // and PMU labels are copied so the client can link the histogram to its
                        // series.
                        var histChan = new Channel(defChannel.Name,
                            HistogramCalculator.FinishProcessing(calcState).Select(p => new Point(p.X, p.Y)).Where(p => !p.X.IsNaNOrInfinite())
                            )
                        {
                            Id = defChannel.Id
                        };
                        histChan.XAxis.Decimals = 4;
                        histChan.YAxis.Decimals = 4;
                        histChan.YAxis.PmuId = defChannel.YAxis.PmuId;
                        histChan.YAxis.PmuName = defChannel.YAxis.PmuName;
                        histChan.YAxis.Unit = "%";
                        channels.Add(histChan);
                    }

                    // Each histogram graph keeps the name of the time-series graph it came from.
                    resultHistograms.Add(new Graph(histogramRow.First.Name, channels));
                }
                return resultHistograms;
            }
        }

        /// <summary>
        /// Throws if the enum value is outside 0 to 2 (see AggrAbbrevs).
        /// </summary>
        public static string GetAggrAbbrev(IntervalType type)
        {
            return AggrAbbrevs[(int)type];
        }
        public static string GetAggrName(IntervalType type)
        {
            return AggrNames[(int)type];
        }
        public static string GetAggrName(string abbrev)
        {
            return _aggregateNames[abbrev];
        }

        /// <summary>
        /// Returns the union of the ranges. Example: [1,5] and [0,3] give [0,5]. A null range, or
        /// one whose Start is NaN or infinite, is skipped once a usable range exists, but it
        /// replaces a current total that is null or NaN. An empty sequence returns null.
        /// </summary>
        public static Range<double> GetTotalRange(IEnumerable<Range<double>> ranges)
        {
            Range<double> totalRange = null;
            foreach (var range in ranges)
            {
                if (totalRange == null || totalRange.Start.IsNaNOrInfinite())
                {
                    totalRange = range;
                }
                else if (range != null && !range.Start.IsNaNOrInfinite())
                {
                    if (totalRange.Start > range.Start)
                    {
                        totalRange = totalRange.MoveStart(range.Start);
                    }
                    if (totalRange.End < range.End)
                    {
                        totalRange = totalRange.MoveEnd(range.End);
                    }
                }
            }
            return totalRange;
        }

        /// <summary>
        /// Fetches windowed aggregates and, for each PMU that has exactly two of the requested
        /// definitions, pairs their averages by timestamp into (x, y) points. Returns two graphs:
        /// "xy", and "timestamp", where point i holds the time of xy point i.
        /// </summary>
        private GraphResults GetXyGraphs(RequestParams reqParams, Func<bool> cancelRequested)
        {
            using (_profilerFn("GetXyGraphs"))
            {
                var timeRange = reqParams.timeRange;
                var converter = new MeasToGraphConverter();

                var aggregator = CreateAggregator(reqParams);
                var cachingKey = reqParams.GetCachingKey();
                Log.Info("XY caching key: " + cachingKey);

                var aggregateValues = GetAggregateValues(reqParams, cancelRequested);
                var aggregates = aggregateValues.Channels;

                var xyGraphChannels = new List<System.Tuple<Channel, Range<double>, Range<double>>>();
                var timestampGraph = new List<Channel>();

                using (_profilerFn("Transforming"))
                {
                    var definitions = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams, reqParams.RequestedDefinitions).ToList();
                    // Groups the aggregates with SimilarQuantitiesComparer, so related quantities
                    // share one unit prefix. Later lookups must go through the same comparer.
                    var unitPrefixesByQuantity = aggregates.GroupBy(a => a.ValueDefinition, new SimilarQuantitiesComparer())
                            .ToDictionary(g => g.Key, g => GetScalingInfo(g), new SimilarQuantitiesComparer());

                    // GetXyData returns null for a PMU that lacks exactly two matching series, and
                    // NonNull removes that PMU from the chart.
                    var xyGroups = aggregates.GroupBy(g => g.ValueDefinition.PmuId)
                        .Select(g => GetXyData(reqParams, g))
                        .NonNull()
                        .ToList();
                    foreach (var xyGroup in xyGroups)
                    {
                        // Item 0 is the X series and item 1 the Y series, in the order of
                        // RequestedDefinitions. idx picks the matching zoom bounds.
                        var chData = xyGroup.Items.Select((i, idx) =>
                        {
                            var def = i.First;
                            var vals = i.Second;
                            var unitPrefix = unitPrefixesByQuantity[def];
                            RangeBasedFloatingPointFormatter formatter;
                            if (reqParams.zxf != null
                            && reqParams.zxt != null
                            && reqParams.zyf != null
                            && reqParams.zyt != null)
                            {
                                // With a full zoom box, decimals are chosen from the visible range
                                // instead of from the whole data.
                                double rangeStart = idx == 0 ? reqParams.zxf.Value : reqParams.zyf.Value;
                                double rangeEnd = idx == 0 ? reqParams.zxt.Value : reqParams.zyt.Value;
                                formatter = GetFloatingPointFormatter(unitPrefix, vals, Range.Create(rangeStart, rangeEnd));
                            }
                            else
                            {
                                formatter = GetFloatingPointFormatter(unitPrefix, vals);
                            }
                            // Range of the raw averages, collected for the total X and Y ranges of
                            // the xy graph.
                            var yRange = GetMinMaxRange(null, vals);
                            var chan = MeasToGraphConverter.GetChannel(_repoFactory, converter.GetChannel, def, unitPrefix, vals, v => v.Value);
                            chan.Aggr.Type = AggrAbbrevs[0];
                            chan.Aggr.IntervalTicks = reqParams.aggregateWindowSize;
                            chan.YAxis.Decimals = formatter.Decimals;
                            return Tuple.Create(chan, yRange);
                        }).ToList();
                        var yBase = chData[0].First;
                        var yComp = chData[1].First;

                        // Inner join on timestamp: a time present in only one series yields no
                        // point, and repeated timestamps yield every pairing. The first tuple item
                        // is the X value divided by 1000, which also sets the point order.
                        var points = yBase.Points
                            .Join(yComp.Points, p1 => p1.X, p2 => p2.X, (p1, p2) => Tuple.Create(p1.X/1000, new Point(p1.Y, p2.Y)))
                            .OrderBy(p => p.First).ToList();

                        if (reqParams.zxf != null
                        && reqParams.zxt != null
                        && reqParams.zyf != null
                        && reqParams.zyt != null)
                        {
                            float xf = reqParams.zxf.Value;
                            float xt = reqParams.zxt.Value;
                            float yf = reqParams.zyf.Value;
                            float yt = reqParams.zyt.Value;
                            // Only points inside the zoom box are kept, with the bounds included.
                            // The timestamp channel below is built from the same filtered list, so
                            // indexes stay aligned.
                            points = points.Where(p => xf <= p.Second.X && p.Second.X <= xt && yf <= p.Second.Y && p.Second.Y <= yt).ToList();
                        }

                        var xyCh = new Channel(yBase.Name + " - " + yComp.Name, points.Select(p => p.Second))
                        {
                            Id = yBase.Id,
                            Aggr =
                            {
                                IntervalTicks = yBase.Aggr.IntervalTicks,
                                Type = yBase.Aggr.Type
                            }
                        };
                        // The X axis of the XY channel takes the labels and decimals of the first
                        // series' value axis.
                        xyCh.XAxis.CopyFrom(yBase.YAxis);
                        xyCh.YAxis.CopyFrom(yComp.YAxis);
                        xyGraphChannels.Add(Tuple.Create(xyCh, chData[0].Second, chData[1].Second));

                        // X is the point index and Y the time, so the client can look up the time
                        // of xy point i. The Id gets the suffix ".timestamp" so it can be told
                        // apart from the xy channel with the same name.
                        var timestampEntry = new Channel(yBase.Name + " - " + yComp.Name, points.Select((p, idx) => new Point(idx, p.First)))
                        {
                            Id = yBase.Id + ".timestamp",
                            Aggr =
                            {
                                IntervalTicks = yBase.Aggr.IntervalTicks,
                                Type = yBase.Aggr.Type
                            }
                        };
                        timestampEntry.YAxis.ChName = "timestamp";
                        timestampEntry.YAxis.Symbol = "t";
                        timestampEntry.YAxis.Unit = "datetime";
                        timestampEntry.YAxis.Decimals = 0;
                        timestampEntry.YAxis.PmuId = yBase.YAxis.PmuId;
                        timestampGraph.Add(timestampEntry);
                    }

                }
                // One XY channel per PMU in the single "xy" graph, with axis ranges merged over
                // all PMUs.
                var xyChannels = xyGraphChannels.Select(g => g.Item1).ToList();

                var xyTotalRangeX = GetTotalRange(xyGraphChannels.Select(g => g.Item2));
                var xyTotalRangeY = GetTotalRange(xyGraphChannels.Select(g => g.Item3));
                var xyGraph = new Graph("xy", xyTotalRangeX, xyTotalRangeY, xyChannels);

                var timestampGraphWrapper = new Graph("timestamp", timestampGraph);

                return new GraphResults
                {
                    Graphs = new List<Graph>{xyGraph, timestampGraphWrapper},
                    PercentFromCache = aggregateValues.PercentLoadedFromCache
                };
            }
        }

        /// <summary>
        /// For each requested definition in order, takes the first aggregate of this PMU that
        /// matches under GraphGroupingComparer, and keeps only its averages. A channel name can
        /// expand to several definitions, so the match count is checked again here. Any count other
        /// than 2 returns null.
        /// </summary>
        protected XyData GetXyData(RequestParams reqParams, IGrouping<int, AggregateChannel> groupedByPmu)
        {
            var pmuId = groupedByPmu.Key;
            var aggregates = reqParams.RequestedDefinitions.Select(def => groupedByPmu.FirstOrDefault(ch => GraphGroupingComparer.Equals(ch.ValueDefinition, def)))
                .Where(ch => ch != null)
                .Select(ch => ConvertToAvgMeasurements(pmuId, ch)).ToList();
            if (aggregates.Count != 2)
            {
                return null;
            }
            return new XyData(pmuId, aggregates.Select(c => Tuple.Create(c.Item2, c.Item3)));
        }

        /// <summary>
        /// Cache use is reported by GetAggregateValues and passed through to the result.
        /// </summary>
        protected virtual GraphResults GetAggregateGraphsFull(RequestParams reqParams, Func<bool> cancelRequested)
        {
            using (_profilerFn("GetAggregateGraphsFull"))
            {
                var aggregateData = GetAggregateValues(reqParams, cancelRequested);
                return TransformAggregatesToGraphs(reqParams, aggregateData);
            }
        }

        /// <summary>
        /// One graph per group under GraphGroupingComparer, which means one quantity across all
        /// PMUs. Each aggregate series becomes three channels: avg, min and max. The optional name
        /// providers override the PMU and channel names, and the graph name.
        /// </summary>
        protected virtual GraphResults TransformAggregatesToGraphs(RequestParams reqParams, CachedResults aggregateData,
            Func<ValueDefinition, string> customPmuNameProvider = null,
            Func<ValueDefinition, string> customChannelNameProvider = null)
        {
            var aggregates = aggregateData.Channels;
            var graphs = new List<Graph>();
            using (_profilerFn("Transforming"))
            {
                var converter = new MeasToGraphConverter();
                var definitions = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams, reqParams.RequestedDefinitions).ToList();

                var unitPrefixesByQuantity = aggregates.GroupBy(a => a.ValueDefinition, new SimilarQuantitiesComparer())
                            .ToDictionary(g => g.Key, g => GetScalingInfo(g), new SimilarQuantitiesComparer());

                foreach (var grouping in aggregates.GroupBy(a => a.ValueDefinition, GraphGroupingComparer))
                {
                    var quantityInfo = grouping.Key;
                    // A group that was not requested is kept only if it is a Prony series from the
                    // same mode as a requested definition. Such graphs are added later with Hidden
                    // set.
                    if (!definitions.Contains(quantityInfo) && !(quantityInfo.Processing.IsProny() && definitions.Any(d => IsSameModePronyQuantity(d, quantityInfo))))
                    {
                        continue;
                    }
                    var chans = new List<Channel>();
                    Range<double> totalYRange = null;
                    foreach (var pmuGroup in grouping.GroupBy(g => g.ValueDefinition.PmuId))
                    {
                        // typeNum counts the series within one PMU and restarts at 1 for the next
                        // PMU. Example: a channel Id X becomes "X.1.avg", "X.1.min" and "X.1.max",
                        // and a second series of the same PMU gets "X.2.…".
                        int typeNum = 0;
                        foreach (var convertedItems in pmuGroup.Select(ConvertToAvgMinMaxMeasurements))
                        {
                            typeNum++;
                            // All three items share one definition, so item 0 is enough for the
                            // prefix lookup. Decimals and the Y range cover avg, min and max
                            // together.
                            var unitPrefix = unitPrefixesByQuantity[convertedItems[0].Item1];
                            var formatter = GetFloatingPointFormatter(unitPrefix, convertedItems.SelectMany(v => v.Item3));
                            // totalYRange keeps growing across every PMU in the group, so all
                            // channels of the graph share one Y range.
                            totalYRange = GetMinMaxRange(totalYRange, convertedItems.SelectMany(v => v.Item3));
                            for (int i = 0; i < 3; i++)
                            {
                                var convertedItem = convertedItems[i];
                                var def = convertedItem.Item1;
                                var aggrType = convertedItem.Item2;
                                var vals = convertedItem.Item3;
                                var chan = MeasToGraphConverter.GetChannel(_repoFactory, converter.GetChannel, def, unitPrefix, vals, v => v.Value, customPmuName: customPmuNameProvider != null ? customPmuNameProvider(def) : null, customChannelName: customChannelNameProvider != null ? customChannelNameProvider(def) : null);
                                chan.Id += "." + typeNum + "." + aggrType;
                                chan.Aggr.Type = aggrType;
                                chan.Aggr.Name = GetAggrName(aggrType);
                                chan.Aggr.IntervalTicks = reqParams.aggregateWindowSize;

                                if (convertedItems[0].Item1.Processing.IsProny())
                                {
                                    // A Prony definition that carries a finite "mode_medianfreq"
                                    // gets it added to the name, for example " (fM = ~0.25Hz)".
                                    var medianFreq = convertedItems[0].Item1.CustomProps.GetOrDefault("mode_medianfreq", double.NaN);
                                    if (!medianFreq.IsNaN())
                                    {
                                        chan.Name += $" (fM = ~{medianFreq:0.00}Hz)";
                                    }
                                }

                                chan.YAxis.Decimals = formatter.Decimals;
                                // The reference label comes from the request's RefVector when one
                                // is set, and otherwise from the definition's own vector type or
                                // phase number.
                                if (def.Property == AnalysisProperty.Angle)
                                {
                                    string refStr;
                                    if (reqParams.RefVector == AnalysisVectorType.NotSpecified)
                                    {
                                        if (def.VectorType == AnalysisVectorType.Positive)
                                        {
                                            refStr = "U+";
                                        }
                                        else
                                        {
                                            refStr = "U" + def.PhaseNumber;
                                        }
                                    }
                                    else
                                    {
                                        if (reqParams.RefVector == AnalysisVectorType.Positive)
                                        {
                                            refStr = "U+";
                                        }
                                        else
                                        {
                                            refStr = "U" + reqParams.RefPhase;
                                        }
                                    }

                                    // && binds tighter than ||, so the condition is RelativeTime,
                                    // or a Voltage definition that is not active, reactive,
                                    // inertia or Prony processing and has a ParentValue.
                                    if (def.Quantity == QuantityType.RelativeTime
                                    || def.Quantity == QuantityType.Voltage 
                                    && def.Processing != AnalysisProcessing.PowerActive 
                                    && def.Processing != AnalysisProcessing.PowerReactive 
                                    && !def.Processing.IsInertia()
                                    && !def.Processing.IsProny()
                                    && def.ParentValue != null)
                                    {
                                        // The reference PMU is the parent's PMU when that differs
                                        // from this PMU. Otherwise it is refdev when angles are
                                        // relative and refdev is set, and otherwise the PMU
                                        // itself.
                                        int refPmu = def.PmuId;
                                        if (def.ParentValue != null && def.ParentValue.PmuId != def.PmuId)
                                        {
                                            refPmu = def.ParentValue.PmuId;
                                        }
                                        else if (reqParams.CurrentAngleRef != CurrentAngleRef.Absolute && reqParams.refdev != 0)
                                        {
                                            refPmu = reqParams.refdev;
                                        }
                                        chan.Name += " [rel.to PMU{0} φ({1})]".FormatWith(PmuIdHelper.ConvertToString(refPmu), refStr);
                                    }
                                }

                                chans.Add(chan);
                            }
                        }
                    }

                    var name = customChannelNameProvider != null ? customChannelNameProvider(quantityInfo) : null;
                    name = name ?? quantityInfo.GetSymbolPhase();
                    // The X range is the request range converted to JavaScript timestamps. The Y
                    // range may be null when no value is finite.
                    var graph = new Graph(name, reqParams.timeRange.Project(JsTimeHelper.GetJavascriptTimestamp), totalYRange, chans);
                    if (!definitions.Contains(quantityInfo))
                    {
                        graph.Hidden = true;
                    }
                    graphs.Add(graph);
                }
            }
            return new GraphResults
            {
                Graphs = graphs,
                PercentFromCache = aggregateData.PercentLoadedFromCache
            };
        }

        /// <summary>
        /// Matches Prony definitions of the same parent quantity and phase, whatever the mode or
        /// PMU. Both ParentValue references are read, so Prony definitions that reach this method
        /// need a parent.
        /// </summary>
        protected bool IsSameModePronyQuantity(ValueDefinition a, ValueDefinition b)
        {
            return a.Processing.IsProny() && b.Processing.IsProny()
                && a.ParentValue.Quantity == b.ParentValue.Quantity
                && a.PhaseNumber == b.PhaseNumber;
        }

        /**
         * Implementation of custom channel generation should ideally not be overloaded.
         * Instead - use strategy through TrendGraph constructor.
         */
        protected virtual ITrendDataGenerator CreateTrendDataGenerator(TrendDataGeneratorSettings settings, Func<string, IDisposable> profiler)
        {
            // Every generator is created through here, including the one that
            // AggregateTrendGenerator receives as a delegate.
            return _trendGenProvider(settings, profiler);
        }

        /// <summary>
        /// Opens a repository session for this call only and disposes it once the aggregates are
        /// returned.
        /// </summary>
        public virtual CachedResults GetAggregateValues(RequestParams reqParams, Func<bool> cancelRequested)
        {
            using (var session = _repoFactory.OpenSession())
            {
                var aggrRepo = session.GetRepo<Obtarel.Pmu.Entities.RepoInterfaces.ICachedAggregateValuesRepo>();
                var settings = CreateDataGeneratorSettings(reqParams);
                var aggregator = new AggregateTrendGenerator(_repoFactory, CreateTrendDataGenerator, _valueDefsProvider);
                // Divides ticks by 10,000,000, which gives seconds. A 600 s window (6,000,000,000
                // ticks) passes 600.
                int minGroupPmus = (int)(reqParams.aggregateWindowSize / 1000 / 1000 / 10);
                return aggrRepo.GetAggregatesForValueDefinitions(aggregator, reqParams.timeRange, settings, minGroupPmus, cancelRequested);
            }
        }

        /// <summary>
        /// Converts the validated request into generator settings. The list properties are filled
        /// after the initializer. Devices, HideCurrentForPmus and the definitions must already be
        /// set, which ValidateParams does.
        /// </summary>
        public virtual TrendDataGeneratorSettings CreateDataGeneratorSettings(RequestParams reqParams)
        {
            var settings = new TrendDataGeneratorSettings
                           {
                               TrendSettings = _trendSettings,
                               CurrentAngleRef = reqParams.CurrentAngleRef,
                               IncludeInvalidGps = reqParams.gps == 1,
                               IsVoltagePerUnit = reqParams.IsVoltagePerUnit,
                               NoCompensation = reqParams.nocomp == 1,
                               RefPhase = reqParams.RefPhase,
                               RefVector = reqParams.RefVector,
                               RefPmu = reqParams.refdev,
                               ReturnFullFps = reqParams.returnFullFps,
                               TargetExportFps = (reqParams.url.IsNotNullOrEmpty() || (reqParams.modechannels != null && reqParams.modechannels.Length != 0)) ? (int?)reqParams.targetfps : null,
                               Prony = reqParams.PronyOptions
                           };
            settings.DefinitionsToInvert.AddRange(reqParams.DefinitionsToInvert);
            settings.Devices.AddRange(reqParams.devices);
            settings.HideCurrentForPmus.AddRange(reqParams.HideCurrentForPmus);

            settings.RequestedDefinitions.AddRange(reqParams.RequestedDefinitions);
            return settings;
        }

        public ITrendDataGenerator CreateDataGeneratorForFullFpsValues(RequestParams reqParams)
        {
            var settings = CreateDataGeneratorSettings(reqParams);
            // Only generators for full-rate values get angle unwrapping. The aggregate path uses
            // CreateDataGeneratorSettings without it.
            settings.UnwrapAngles = true;

            return CreateTrendDataGenerator(settings, _profilerFn);
        }

        /// <summary>
        /// Extends an existing range with the finite values in the sequence. Example: [2,5] with 1,
        /// NaN and 7 gives [1,7]. Returns null when neither bound ends up finite, for example with
        /// no range and no finite values.
        /// </summary>
        public static Range<double> GetMinMaxRange(Range<double> range, IEnumerable<double> enumerable)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            if (range != null && !range.Start.IsNaNOrInfinite())
            {
                min = range.Start;
            }
            if (range != null && !range.End.IsNaNOrInfinite())
            {
                max = range.End;
            }
            foreach (var val in enumerable)
            {
                if (!val.IsNaNOrInfinite())
                {
                    if (min > val)
                    {
                        min = val;
                    }
                    if (max < val)
                    {
                        max = val;
                    }
                }
            }
            if (min.IsNaNOrInfinite() || max.IsNaNOrInfinite() || min == double.MaxValue || max == double.MinValue)
            {
                return null;
            }
            return Range.Create(min, max);
        }

        /// <summary>
        /// Same as the overload above, but reads each TimestampedValue's Value.
        /// </summary>
        public static Range<double> GetMinMaxRange(Range<double> range, IEnumerable<TimestampedValue> enumerable)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            if (range != null && !range.Start.IsNaNOrInfinite())
            {
                min = range.Start;
            }
            if (range != null && !range.End.IsNaNOrInfinite())
            {
                max = range.End;
            }
            foreach (var val in enumerable)
            {
                if (!val.Value.IsNaNOrInfinite())
                {
                    if (min > val.Value)
                    {
                        min = val.Value;
                    }
                    if (max < val.Value)
                    {
                        max = val.Value;
                    }
                }
            }
            if (min.IsNaNOrInfinite() || max.IsNaNOrInfinite() || min == double.MaxValue || max == double.MinValue)
            {
                return null;
            }
            return Range.Create(min, max);
        }

        /// <summary>
        /// Y range over every finite point of every channel. It is null when there are no channels
        /// or no finite points.
        /// </summary>
        protected static Range<double> GetYRange(List<Channel> channels)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (var ch in channels)
            {
                foreach (var point in ch.Points)
                {
                    if (!point.Y.IsNaNOrInfinite())
                    {
                        if (min > point.Y)
                        {
                            min = point.Y;
                        }
                        if (max < point.Y)
                        {
                            max = point.Y;
                        }
                    }
                }
            }
            if (min.IsNaNOrInfinite() || max.IsNaNOrInfinite() || min == double.MaxValue || max == double.MinValue)
            {
                return null;
            }
            return Range.Create(min, max);
        }

        /// <summary>
        /// Quantities measured in absolute units, angles, oscillations and per-unit voltage get the
        /// prefix for 1. Any other quantity returns null, so the caller picks a prefix from the
        /// data.
        /// </summary>
        private static UnitPrefixInfo GetScalingInfoSimple(ValueDefinition valdef)
        {
            //variables with absolute value
            if (valdef.Quantity == QuantityType.Power || valdef.Quantity == QuantityType.Current
            || valdef.Quantity == QuantityType.Frequency || valdef.Quantity == QuantityType.Active
            || valdef.Quantity == QuantityType.Reactive || valdef.Quantity == QuantityType.Apparent
            || valdef.Quantity == QuantityType.PowerFactor || valdef.Quantity == QuantityType.RateOfChangeOfFrequency
            || valdef.Quantity == QuantityType.DcLink || valdef.Property == AnalysisProperty.Angle
            || valdef.Property == AnalysisProperty.Oscillation)
            {
                return Units.GetPrefixFor(1);
            }
            //variables with per unit value
            if (valdef.Quantity == QuantityType.Voltage && valdef.PerUnitVoltage)
            {
                return Units.GetPrefixFor(1);
            }
            //variables with unknown prefixes, should be scaled for vizualization
            return null;
        }
        protected static UnitPrefixInfo GetScalingInfo(IGrouping<ValueDefinition, AggregateChannel> grouping)
        {
            //for predefined set of channels - preset the scaling
            var simple = GetScalingInfoSimple(grouping.Key);
            if (simple != null)
            {
                return simple;
            }

            // Takes the largest finite |min| or |max| over all windows. An empty group gives 0,
            // and the value is raised to at least 1. Example: windows peaking at -230000 give
            // GetPrefixFor(230000).
            double val = grouping.SelectMany(f => f.Values)
                                 .Select(f => MaxAbs(f))
                                 .Where(m => !m.IsNaNOrInfinite())
                                 .DefaultIfEmpty().Max();
            if (val < 1) val = 1;
            return Units.GetPrefixFor(val);
        }

        /// <summary>
        /// Same rule as above, but over raw sample values.
        /// </summary>
        public static UnitPrefixInfo GetScalingInfo(IGrouping<ValueDefinition, MultipleChannelCalculator.SingleChannelMeasurement> grouping)
        {
            //for predefined set of channels - preset the scaling
            var simple = GetScalingInfoSimple(grouping.Key);
            if (simple != null)
            {
                return simple;
            }

            double val = grouping.SelectMany(f => f.Values)
                                .Select(f => Math.Abs(f.Value))
                                .Where(m => !m.IsNaNOrInfinite())
                                .DefaultIfEmpty().Max();
            if (val < 1) val = 1;
            return Units.GetPrefixFor(val);
        }
        public static UnitPrefixInfo GetScalingInfo(ValueDefinition def, double value)
        {
            //for predefined set of channels - preset the scaling
            var simple = GetScalingInfoSimple(def);
            if (simple != null)
            {
                return simple;
            }

            // The value goes to GetPrefixFor as it is, without the at-least-1 floor the overloads
            // above apply.
            return Units.GetPrefixFor(value);
        }

        private static double MaxAbs(TimestampedAggregateValues f)
        {
            return Math.Max(Math.Abs(f.Min), Math.Abs(f.Max));
        }

        /// <summary>
        /// A zoom range is used as given. Otherwise the range of the finite values is scaled by the
        /// prefix multiplier. No finite values give a range of [0,0] through DefaultIfEmpty.
        /// </summary>
        protected RangeBasedFloatingPointFormatter GetFloatingPointFormatter(UnitPrefixInfo unitPrefix, IEnumerable<TimestampedValue> values, Range<double> userZoomRange = null)
        {
            var range = userZoomRange ??
                        values.Select(v => v.Value)
                              .Where(v => !v.IsNaNOrInfinite())
                              .DefaultIfEmpty()
                              .MinMaxRange(x => x)
                              .Project(x => x*unitPrefix.Multiplier);

            return new RangeBasedFloatingPointFormatter(range);
        }

        public static TrendAnalysisOptions GetAnalysisOptions(TrendDataGeneratorSettings reqParams)
        {
            return new TrendAnalysisOptions
            {
                CurrentAngleRef = reqParams.CurrentAngleRef,
                RefPhase = reqParams.RefPhase,
                RefVector = reqParams.RefVector,
                RefPmuId = reqParams.RefPmu,
                PronyOptions = reqParams.Prony,
                TrendSettings = reqParams.TrendSettings
            };
        }

        /// <summary>
        /// Keeps only the window averages, with their timestamps, for the XY pairing.
        /// </summary>
        protected System.Tuple<int, ValueDefinition, TimestampedValue[]> ConvertToAvgMeasurements(int pmuId, AggregateChannel aggregates)
        {
            var aggArray = aggregates.Values;
            var avgValues = new TimestampedValue[aggArray.Length];
            for (var i = 0; i < aggArray.Length; i++)
            {
                var item = aggArray[i];
                var timestamp = item.Timestamp;
                var avgValue = item.Avg;
                avgValues[i] = new TimestampedValue(timestamp, avgValue);
            }

            return new System.Tuple<int, ValueDefinition, TimestampedValue[]>(pmuId, aggregates.ValueDefinition, avgValues);
        }

        /// <summary>
        /// Always returns exactly three items, avg then min then max. The callers read indexes 0 to
        /// 2 and label the channels with the string at each position.
        /// </summary>
        private IList<System.Tuple<ValueDefinition, string, TimestampedValue[]>> ConvertToAvgMinMaxMeasurements(AggregateChannel aggregates)
        {
            // group will be like pmu=0, valDef=P1(A, Classical, noparent), agg=[0..I]
            //  select: avg/min/max over this group
            var avgMinMaxChannels = new List<System.Tuple<ValueDefinition, string, TimestampedValue[]>>();
            // Must stay in the same order as fns below, because both are indexed by i.
            string[] aggrTypes = { "avg", "min", "max" };

            Func<ScalarAggregateValues, double> avgFn = s => s.Avg;
            Func<ScalarAggregateValues, double> minFn = s => s.Min;
            Func<ScalarAggregateValues, double> maxFn = s => s.Max;
            var fns = new[] {avgFn, minFn, maxFn};

            var aggArray = aggregates.Values;
            for (var i = 0; i < 3; i++)
            {
                var aggregated = new TimestampedValue[aggArray.Length];
                var fn = fns[i];

                for (var dataIdx = 0; dataIdx < aggArray.Length; dataIdx++)
                {
                    var item = aggArray[dataIdx];
                    var timestamp = item.Timestamp;
                    var avgValue = fn(item);
                    aggregated[dataIdx] = new TimestampedValue(timestamp, avgValue);
                }
                avgMinMaxChannels.Add(new System.Tuple<ValueDefinition, string, TimestampedValue[]>(aggregates.ValueDefinition, aggrTypes[i], aggregated));
            }
            return avgMinMaxChannels;
        }

        public virtual IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> GetActualValues(RequestParams reqParams)
        {
            // Full-rate values over the validated timeRange, with angle unwrapping turned on.
            return CreateDataGeneratorForFullFpsValues(reqParams).GetActualValues(reqParams.timeRange);
        }

        protected virtual List<Graph> GetActualGraphs(RequestParams reqParams)
        {
            var vals = GetActualValues(reqParams);
            return TransformActualValuesToGraphs(reqParams, vals);
        }

        protected virtual MultipleChannelCalculator.SingleChannelMeasurement[] FlattenResults(IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> values, RequestParams reqParams)
        {
            // Override point: subclasses may use reqParams to change flattening, which the default
            // ignores.
            return MultipleChannelCalculator.FlattenResults(values);
        }

        protected virtual List<Graph> TransformActualValuesToGraphs(RequestParams reqParams, IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> values)
        {
            var flattened = FlattenResults(values, reqParams);
            return TransformFlattenedArraysToGraphs(reqParams, flattened);
        }

        /// <summary>
        /// Override point for how series are grouped into graphs. The default puts one quantity
        /// from every PMU into a single graph.
        /// </summary>
        protected virtual IEqualityComparer<ValueDefinition> GraphGroupingComparer
        {
            get { return ComparerByQuantityPhase.Instance; }
        }

        /// <summary>
        /// Full-rate counterpart of TransformAggregatesToGraphs: one graph per group, one channel
        /// per series, and the same rule for skipping and hiding Prony graphs. The Y range is taken
        /// from the finished channels.
        /// </summary>
        protected virtual List<Graph> TransformFlattenedArraysToGraphs(RequestParams reqParams, IList<MultipleChannelCalculator.SingleChannelMeasurement> flattened,
            Func<ValueDefinition, string> customPmuNameProvider = null,
            Func<ValueDefinition, string> customChannelNameProvider = null)
        {
            Func<string, IEnumerable<TimestampedValue>, Func<TimestampedValue, double>, Channel> graphFunc = new MeasToGraphConverter().GetChannel<TimestampedValue>;
            var graphs = new List<Graph>();
            using (_profilerFn("Transforming"))
            {
                var definitions = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams, reqParams.RequestedDefinitions).ToList();

                if (flattened.Count == 0)
                {
                    // With no data at all, each requested definition gets an empty series, so
                    // empty graphs are still returned.
                    flattened = definitions.Select(d => new MultipleChannelCalculator.SingleChannelMeasurement(d, ListIndexable<TimestampedValue>.Empty)).ToArray();
                }

                var unitPrefixesByQuantity = flattened.GroupBy(a => a.ValueDefinition, new SimilarQuantitiesComparer())
                            .ToDictionary(g => g.Key, g => GetScalingInfo(g), new SimilarQuantitiesComparer());

                foreach (var grouping in flattened.GroupBy(a => a.ValueDefinition, GraphGroupingComparer))
                {
                    var quantityInfo = grouping.Key;
                    if (!definitions.Contains(quantityInfo) && !(quantityInfo.Processing.IsProny() && definitions.Any(d => IsSameModePronyQuantity(d, quantityInfo))))
                    {
                        continue;
                    }
                    // Looks up the group key in a dictionary keyed by SimilarQuantitiesComparer,
                    // so every channel in the graph gets that group's prefix.
                    var unitPrefix = unitPrefixesByQuantity[grouping.Key];

                    var channels = new List<Channel>();
                    foreach (var measurement in grouping)
                    {
                        string pmuCustomName = customPmuNameProvider != null ? customPmuNameProvider(measurement.ValueDefinition) : null;
                        string channelCustomName = customChannelNameProvider != null ? customChannelNameProvider(measurement.ValueDefinition) : null;

                        var chan = MeasToGraphConverter.GetChannel(_repoFactory, graphFunc, measurement.ValueDefinition, unitPrefix, measurement.Values, v => v.Value, customPmuName: pmuCustomName, customChannelName: channelCustomName);
                        // A Prony channel gets the median frequency in its name when
                        // "mode_medianfreq" is set, as in the aggregate path.
                        if (measurement.ValueDefinition.Processing.IsProny())
                        {
                            var medianFreq = measurement.ValueDefinition.CustomProps.GetOrDefault("mode_medianfreq", double.NaN);
                            if (!medianFreq.IsNaN())
                            {
                                chan.Name += $" (fM = ~{medianFreq:0.00}Hz)";
                            }
                        }
                        channels.Add(chan);
                    }

                    var yRange = GetYRange(channels);
                    var name = customChannelNameProvider != null ? customChannelNameProvider(quantityInfo) : null;
                    name = name ?? quantityInfo.GetSymbolPhase();
                    var graph = new Graph(name, reqParams.timeRange.Project(JsTimeHelper.GetJavascriptTimestamp), yRange, channels);
                    if (!definitions.Contains(quantityInfo))
                    {
                        graph.Hidden = true;
                    }
                    graphs.Add(graph);
                }
            }
            return graphs;
        }

        protected Aggregator CreateAggregator(RequestParams reqParams)
        {
            return new Aggregator(_profilerFn);
        }

        /// <summary>
        /// A single channel name can expand into several definitions. Per-unit mode and whether a
        /// reference PMU is set (refdev &gt; 0) affect the result.
        /// </summary>
        public static IEnumerable<ValueDefinition> GetDefinitions(RequestParams reqParams)
        {
            return reqParams.channels.SelectMany(n => ValueDefNameHelper.GetDefinitionsFromChannelName(n, reqParams.IsVoltagePerUnit, reqParams.refdev > 0));
        }

        /// <summary>
        /// Returns null on success and an error text otherwise. Any exception is logged and its
        /// message returned. It mutates reqParams as it goes, so an early error leaves part of the
        /// state set, and a second call on the same object appends the definitions again.
        /// </summary>
        public virtual string ValidateParams(RequestParams reqParams, IUserRestrictions restrictions,
            Func<RequestParams, IEnumerable<ValueDefinition>> customCreateDefs = null)
        {
            // DO NOT call this from async methods - it modifies state

            string error;
            try
            {
                restrictions = restrictions ?? UserRestrictions.None();
                // These four inputs are required, and any of them being null is rejected before
                // anything else is touched.
                if (reqParams.devices == null || reqParams.channels == null || reqParams.startTime == null || reqParams.endTime == null)
                {
                    return "invalid params";
                }

                // remove null channels (used to specify placement of legend)
                reqParams.channels = reqParams.channels.Where(d => d != null).ToArray();
                if (reqParams.channels.Length == 0 || reqParams.devices.Length == 0)
                {
                    return "no devices/channels selected";
                }
                // Counts channel names, not definitions. GetXyData checks again that exactly two
                // series match.
                if (reqParams.xy == 1 && reqParams.channels.Length != 2)
                {
                    return "must select exactly 2 channels (x, y)";
                }

                if (!DoNotCheckDevicesOrTimestamps)
                {
                    // Every requested device must be allowed. The user restrictions default to
                    // UserRestrictions.None() when none are given.
                    if (!reqParams.devices.All(d => restrictions.IsPmuAllowed(d)))
                    {
                        return "one of requested devices is not accessible for this user";
                    }
                }

                // set relevant reqParams
                if (reqParams.refph > 0)
                {
                    // refph 5 selects the Positive vector. 1 to 4 select a phasor with a
                    // zero-based RefPhase, so refph 2 gives RefPhase 1.
                    if (reqParams.refph > 5)
                    {
                        return "invalid ref phase number";
                    }
                    if (reqParams.refph == 5)
                    {
                        reqParams.RefVector = AnalysisVectorType.Positive;
                    }
                    else
                    {
                        reqParams.RefVector = AnalysisVectorType.Phasor;
                        reqParams.RefPhase = reqParams.refph - 1;
                    }
                }
                customCreateDefs = customCreateDefs ?? GetDefinitions;
                // The definitions are appended, not replaced.
                reqParams.RequestedDefinitions.AddRange(customCreateDefs(reqParams));

                if (reqParams.invert.IsNotNullOrEmpty() && reqParams.invert != "null")
                {
                    Log.Info("Invert param specified: " + reqParams.invert);
                    var allInverts = reqParams.invert.Trim().Split(';');
                    // Example: "U1(3,4)" gives quantity "U1" and PMUs "3,4", and each definition
                    // of "U1" is copied for PMU 3 and for PMU 4. A trailing ';' leaves an empty
                    // entry that fails the match. "3,,4" passes the regex, but int.Parse then
                    // throws and the outer catch returns the message.
                    var invertRegex = new Regex(@"^(?<quantity>.+)\((?<pmus>[\d,]+)\)$");
                    foreach (var inv in allInverts)
                    {
                        var match = invertRegex.Match(inv);
                        if (!match.Success)
                        {
                            Log.Warn("Unable to parse invert parameter: " + inv);
                            return "invalid 'invert' parameter (" + inv + ")";
                        }
                        var quantity = match.Groups["quantity"].Value;
                        var pmus = match.Groups["pmus"].Value;
                        var defs = ValueDefNameHelper.GetDefinitionsFromChannelName(quantity, reqParams.IsVoltagePerUnit, reqParams.refdev > 0);
                        foreach (var pmuId in pmus.Split(',').Select(int.Parse))
                        {
                            foreach (var val in defs)
                            {
                                var newDef = val.ChangePmuId(pmuId);
                                reqParams.DefinitionsToInvert.Add(newDef);
                            }
                        }
                    }
                }

                // parse time
                var start = DateTime.Now;
                if (!TryParse(reqParams.startTime, out start))
                {
                    return "invalid FROM date";
                }
                var end = DateTime.Now;
                if (!TryParse(reqParams.endTime, out end))
                {
                    return "invalid TO date";
                }
                // Equal start and end are accepted. Only a reversed range is rejected.
                if (start > end)
                {
                    return "FROM is newer than TO";
                }

                if (reqParams.online)
                {
                    // Online mode uses the 900 s that end at the current UTC time, floored to the
                    // second, and discards the parsed range.
                    var nowTicks = TimeProvider.UtcNow.FloorToSecond().Ticks;
                    reqParams.StartDateTime = (nowTicks - 900*TimeSpan.TicksPerSecond).ToDateTimeUtc();
                    reqParams.EndDateTime = nowTicks.ToDateTimeUtc();
                }
                else
                {
                    bool filterDates = !DoNotCheckDevicesOrTimestamps;
                    if (filterDates)
                    {
                        // Clamps start and end into the allowed range, but only when that range is
                        // narrower than the wide bounds tested here. Example: a start earlier than
                        // the allowed start is moved to it.
                        if (restrictions.AllowedRange.Start > new DateTime(2010, 1, 1) || restrictions.AllowedRange.End < new DateTime(2500, 1, 1))
                        {
                            if (start.Ticks < restrictions.AllowedRange.Start.Ticks)
                            {
                                start = restrictions.AllowedRange.Start;
                            }
                            if (start.Ticks > restrictions.AllowedRange.End.Ticks)
                            {
                                start = restrictions.AllowedRange.End;
                            }

                            if (end.Ticks < restrictions.AllowedRange.Start.Ticks)
                            {
                                end = restrictions.AllowedRange.Start;
                            }
                            if (end.Ticks > restrictions.AllowedRange.End.Ticks)
                            {
                                end = restrictions.AllowedRange.End;
                            }
                        }
                    }

                    // TryParse already returns UTC values, so this conversion matters only for
                    // dates taken from the restrictions.
                    reqParams.StartDateTime = start.ToUniversalTime();
                    reqParams.EndDateTime = end.ToUniversalTime();
                }

                // Set after the range branches and used by both the generator settings and the
                // angle labels.
                reqParams.CurrentAngleRef = (reqParams.irel == 0) ? CurrentAngleRef.Absolute : CurrentAngleRef.RelativeToReferencePmu;

                // Rejects ranges whose start or end year is below the fixed threshold. Online
                // ranges are checked as well.
                if (reqParams.StartDateTime.Year < 2008 || reqParams.EndDateTime.Year < 2008)
                {
                    return "invalid time range";
                }

                // A reference device outside the requested set is dropped silently rather than
                // reported.
                if (reqParams.refdev != 0 && !reqParams.devices.Contains(reqParams.refdev))
                {
                    reqParams.refdev = 0;
                }

                var rngInSeconds = (reqParams.EndDateTime - reqParams.StartDateTime).TotalSeconds;
                var interval = 1 * TimeSpan.TicksPerSecond;
                
                // Ranges of 180 s or less always get full-rate data. Longer ranges need fullfps to
                // be set.
                reqParams.returnFullFps = (reqParams.fullfps != 0) || rngInSeconds <= 3 * 60;
                reqParams.returnXyChart = (reqParams.xy == 1);
                if (reqParams.url.IsNullOrEmpty())
                {
                    // Without a url, ranges longer than 180 s use avg/min/max aggregates. With a
                    // url, returnMinMaxAvg keeps whatever value it already had.
                    reqParams.returnMinMaxAvg = rngInSeconds > 3 * 60;
                }
                else
                {
                    // no client needs full fps data in this case, 
                    //  but it could improve quality of aggregates to some extent
                    reqParams.returnFullFps = (reqParams.returnMinMaxAvg || reqParams.targetfps != 1);
                }

                if (reqParams.aggrlen != null && reqParams.aggrlen.Value == 0)
                    reqParams.aggrlen = null;

                if (reqParams.returnXyChart)
                {
                    // XY windows default to 10 minutes unless aggrlen is valid.
                    interval = TimeSpan.TicksPerMinute * 10;
                    if (reqParams.aggrlen != null && reqParams.aggrlen.Value > 0 && reqParams.aggrlen.Value <= 60 * 60 && reqParams.aggrlen.Value < rngInSeconds / 2)
                    {
                        interval = reqParams.aggrlen.Value * TimeSpan.TicksPerSecond;
                    }
                }
                else if (reqParams.returnMinMaxAvg)
                {
                    // group to at most 300 points
                    interval = (long)Math.Floor(rngInSeconds / 300) * TimeSpan.TicksPerSecond;
                    if (interval < TimeSpan.TicksPerSecond) interval = TimeSpan.TicksPerSecond;
                    if (reqParams.aggrlen != null && reqParams.aggrlen.Value > 0 && reqParams.aggrlen.Value <= 60 * 60 && reqParams.aggrlen.Value < rngInSeconds / 2)
                    {
                        interval = reqParams.aggrlen.Value * TimeSpan.TicksPerSecond;
                    }
                }
                // Step size: 1 s for windows under a minute, 60 s from one minute and 3600 s from
                // one hour. The window is then floored using this step.
                var intervalStep = GetTargetIntervalDurationInSeconds((int)(interval / TimeSpan.TicksPerSecond)) * TimeSpan.TicksPerSecond;

                // reduce "noise" in graphs similarly to other software
                interval = interval.FloorToInterval(intervalStep);
                // Every path sets this, including full-rate requests, where the window stays 1 s.
                reqParams.aggregateWindowSize = interval;

                reqParams.timeRange = new Range<long>(reqParams.StartDateTime.Ticks, reqParams.EndDateTime.Ticks);
                // Always overwritten from the restrictions, so GetGraphs must run only after a
                // successful validation.
                reqParams.HideCurrentForPmus = restrictions.HideCurrentForPmus;
                error = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// Example: 59 gives 1, 60 gives 60, and 3600 or more gives 3600.
        /// </summary>
        private static int GetTargetIntervalDurationInSeconds(int aggregateIntervalInSeconds)
        {
            if (aggregateIntervalInSeconds >= 3600)
            {
                return 60 * 60;
            }
            if (aggregateIntervalInSeconds >= 60)
            {
                return 60;
            }
            return 1;
        }

        private static bool TryParse(string input, out DateTime result)
        {
            // "s", "u" and "o" are the .NET standard sortable, universal sortable and round-trip
            // patterns. The last pattern puts the day before the month.
            var formats = new[] { "s", "u", "o", "yyyy-MM-dd HH:mm:ss", /*e.g. 2011-09-09 01:02:03.456Z*/ "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "dd/MM/yyyy HH:mm:ss" };
            // Strings without an offset are treated as UTC, and every result is converted to UTC
            // with Kind Utc. Any other layout fails.
            return DateTime.TryParseExact(input, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result);
        }

        /// <summary>
        /// One PMU's pair of averaged series, with X in Items[0] and Y in Items[1].
        /// </summary>
        protected class XyData
        {
            private readonly int _pmuId;
            private readonly List<Tuple<ValueDefinition, TimestampedValue[]>> _items;

            public int PmuId
            {
                get { return _pmuId; }
            }
            public List<Tuple<ValueDefinition, TimestampedValue[]>> Items
            {
                get { return _items; }
            }

            public XyData(int pmuId, IEnumerable<Tuple<ValueDefinition, TimestampedValue[]>> items)
            {
                _pmuId = pmuId;
                // Copies the sequence into a list, so the lazy query GetXyData builds runs only
                // once.
                _items = items.ToList();
            }
        }
    }
}
