/*
 * Pre-builds cached trend aggregates by walking backwards from an end time one hour per step until
 * the start is passed, so the newest hours are filled first. For each hour, CreateCachedData loads
 * campaign reference lists, custom links and power lines for the given devices. It then runs
 * twice, without and with invalid-GPS samples, passing five-minute slices at 1 and 60 second
 * intervals and the whole hour at 3600 to ProcessAllDefs. ProcessAllDefs builds either a requested
 * list of quantities or the full common, virtual-device, campaign, inertia and line-difference
 * set. Every loop polls the stop flag that Dispose sets, and sleeps longer in background mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Parsing;
using Obtarel.Pmu.Analysis.Trends;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Timers;
using log4net;

namespace Obtarel.Pmu.Analysis
{
    /// <summary>
    /// Dispose releases nothing and only raises a stop flag; the work loops return at their next
    /// check of it.
    /// </summary>
    public class Precacher : IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Precacher));
        private static readonly ILog _profileLog = LogManager.GetLogger("PrecacherProfiler");
        private readonly IRepoFactory _repofactory;
        private readonly IAggregateTrendGenerator _generator;
        private readonly Func<string, IDisposable> _profilerFn;
        private readonly ServerTrendSettings _trendsettings;
        /// <summary>
        /// Volatile so that a Dispose call on another thread is seen by the running loops; nothing
        /// sets it back to false, so a stopped instance stays stopped.
        /// </summary>
        private volatile bool _disposeRequest = false;
        /// <summary>
        /// Line-difference channels built for each enabled power line in the full pass; the _vadd
        /// suffix is also what ProcessAllDefs uses to route requested quantities to the line graph.
        /// </summary>
        private static readonly string[] DiffChannels = ("ipossymmag_vadd,inegsymmag_vadd,izerosymmag_vadd,i1mag_vadd,i2mag_vadd,i3mag_vadd,ipossymang_vadd,inegsymang_vadd,izerosymang_vadd,i1ang_vadd,i2ang_vadd,i3ang_vadd," +
                                        "ipossymang_rel,inegsymang_rel,izerosymang_rel,i1ang_rel,i2ang_rel,i3ang_rel").Split(new []{','});
        /// <summary>
        /// Channels requested from the inertia graph for each custom link's line.
        /// </summary>
        private static readonly string[] InertiaChannels = "upossymmag_rel,upossymang_rel,upossymomega_abs,upossymalpha_abs,upossymalpha_rel,upossymalphafilter_abs,upossymalphafilter_rel,ipossymmag_rel,ptot_rel,qtot_rel".Split(new []{','});
        /// <summary>
        /// Common per-device channels, turned into value definitions by GetCachedDefs for the full
        /// pass.
        /// </summary>
        private static readonly string[] TrendChannels = "upossymmag,upossymang,ipossymmag,ipossymang,f,ptot,qtot,commdelayrt,sync".Split(new[] { ',' });

        /// <summary>
        /// When true, the full pass skips both the inertia step and the line-difference step.
        /// </summary>
        public bool SkipInertia { get; set; }
        /// <summary>
        /// Only lengthens the throttling sleeps between steps; the work done is the same.
        /// </summary>
        public bool BackgroundMode { get; set; }

        public Precacher(IRepoFactory repofactory, IAggregateTrendGenerator generator, ServerTrendSettings trendsettings, Func<string, IDisposable> profilerFn = null)
        {
            _repofactory = repofactory;
            _generator = generator;
            _trendsettings = trendsettings;
            // Without a profiler function, each profiled section is timed by a DebugStopwatch
            // writing to the PrecacherProfiler logger.
            _profilerFn = profilerFn ?? (s => new DebugStopwatch(_profileLog, s));
        }

        /// <summary>
        /// First-order smoothing of the processing speed, fed one sample per processed hour, giving
        /// the average shown in the progress log.
        /// </summary>
        private readonly PT1Filter _procSpeedFilter = new PT1Filter(2.0, double.NaN);
        /// <summary>
        /// Start and end are tick values. The loop goes from end back towards start and stops when
        /// end drops below start or Dispose is called. Example: end 12:30 and start 10:00 process
        /// the hours containing 12:30, 11:30 and 10:30, that is 12:00, 11:00 and 10:00, then stop.
        /// </summary>
        public void ProcessRangeInChunks(List<int> pmus, long start, long end, bool forcedRebuild, string[] quantities = null)
        {
            // One hour in 100 ns ticks.
            var oneHour = 36000000000L;
            while (!_disposeRequest && start <= end)
            {
                var sw = Stopwatch.StartNew();
                // A zero-width range at end; CreateCachedData works on the hour that contains it.
                var singleInterval = new Range<long>(end, end);
                CreateCachedData(pmus, singleInterval, forcedRebuild, quantities);
                if (BackgroundMode) Thread.Sleep(250);
                else Thread.Sleep(50);
                end -= oneHour;
                // The stopwatch is stopped after the sleep, so the throttling pause counts in the
                // measured time.
                sw.Stop();
                // Holds elapsed seconds, clamped to at least 0.01 so the division below stays
                // finite.
                var elapsedHours = sw.Elapsed.TotalSeconds.LimitTo(0.01, 1e10);
                // Hours of data per hour of wall time: one hour built in 36 s gives 3600 / 36 =
                // 100x.
                var procSpeed = 3600 / elapsedHours;
                var filteredSpeed = _procSpeedFilter.Process(procSpeed, 1.0);
                _log.Info("Processing speed: Current: {0:0.0}x, average: {1:0.0}x".FormatInvariant(procSpeed, filteredSpeed));
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only sets the stop flag; running work finishes its current call and returns at the next
        /// check.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            _log.Info("Cache builder dispose request");
            _disposeRequest = true;
        }

        private void CreateCachedData(List<int> pmus, Range<long> timeRange, bool forcedRebuild, string[] quantities)
        {
            var dsc = "Building cache for interval " + timeRange.Project(t => new DateTime(t, DateTimeKind.Utc)) + ", " + pmus.Count + " pmus";
            if (forcedRebuild) dsc += " with FORCED REBUILD";
            // Timer for throttled progress logging; it is reset whenever a line is written, so at
            // most one line appears per 30 seconds.
            var sw = ElapsedTimer.Create(true);

            // Profiler scope covering the whole hour, both GPS passes included; an early return
            // still disposes it through the using block.
            var ps = _profilerFn("CreateCachedData");

            using (ps)
            {
                var cacheRepo = _repofactory.GetSelfManagedRepo<ICachedAggregateValuesRepo>();
                // Campaign reference lists as they stand at the end of the range.
                var campaignRefPmuLists = _repofactory.WithinSession<ICampaignRepo, List<CampaignRefPmuInfo>>(repo => repo.GetRefPmuLists(pmus, timeRange.End.ToDateTimeUtc()));
                // Custom links and power lines are kept if either end is one of the given devices.
                // They are loaded once and shared by both GPS passes and all slices.
                var customPmuLinks = _repofactory.WithinSession<ICustomPmuLinkRepo, List<CustomPmuLink>>(repo => repo.FindAll().Where(cp => pmus.Contains(cp.EndPmuId) || pmus.Contains(cp.StartPmuId)).ToList());
                var powerlines = _repofactory.WithinSession<IC37powerLineRepo, List<C37powerLine>>(repo => repo.FindAll().Where(cp => pmus.Contains(cp.LeftPmuId) || pmus.Contains(cp.RightPmuId)).ToList());


                // Each pass builds its own settings object, so the ForceCacheRebuild change below
                // does not carry into the next pass.
                foreach (var gpsValue in new[] { false, true })
            { // go with and without gps lock
                // Example: an end of 14:37 gives a slice start of 14:00 and a limit of 14:59,
                // which is the hour start plus 60 minutes minus one minute.
                var partialRangeStart = timeRange.Start.FloorToInterval(36000000000L);
                var partialRangeEnd = timeRange.End.FloorToInterval(TimeSpan.TicksPerHour) + TimeSpan.TicksPerHour - TimeSpan.TicksPerMinute;
                // Five-minute boundary at least five minutes before now. At 14:23, now minus 5
                // minutes is 14:18, floored to 14:15. If this is not past the hour start, the
                // whole hour is skipped for this pass.
                var todayUtcFloor = (TimeProvider.UtcNow.Ticks - 3000000000L).FloorToInterval(3000000000L);
                if (todayUtcFloor > partialRangeStart)
                {
                    var partialInterval = 3000000000L;
                    // AllowedRange limits generation to the span from the hour start to the
                    // current floor.
                    var partialOptions = new TrendDataGeneratorSettings
                    {
                        TrendSettings = _trendsettings,
                        CurrentAngleRef = CurrentAngleRef.PhaseIrelativeToPrimaryUangle,
                        IncludeInvalidGps = gpsValue,
                        IsVoltagePerUnit = true,
                        NoCompensation = false,
                        ReturnFullFps = false,
                        FlushAllCachesBeforeReturning = true,
                        ForceCacheRebuild = forcedRebuild,
                        AllowedRange = new Range<long>(partialRangeStart, todayUtcFloor),
                    };

                    // Five-minute slices; with a 14:59 limit the last slice starts at 14:55, so
                    // twelve slices cover the hour, fewer if the floor is reached first.
                    while (partialRangeStart <= partialRangeEnd && partialRangeStart < todayUtcFloor)
                    {
                        // Returns from the whole method, so any remaining GPS pass is skipped too.
                        if (_disposeRequest) return;
                        var partialRange = Range.Create(partialRangeStart, partialRangeStart + partialInterval);
                        ProcessAllDefs(cacheRepo, partialOptions, partialRange, pmus, campaignRefPmuLists, customPmuLinks, powerlines, quantities, 1);
                        ProcessAllDefs(cacheRepo, partialOptions, partialRange, pmus, campaignRefPmuLists, customPmuLinks, powerlines, quantities, 60);
                        partialRangeStart += partialInterval;
                        if (sw.SecondsElapsed64 > 30)
                        {
                            sw.Reset();
                            _log.Info($" ... processed partial range {partialRange.Start.ToDateTimeUtc():yyyy-MM-dd HH:mm:ss} to {partialRange.End.ToDateTimeUtc():yyyy-MM-dd HH:mm:ss}, gps = {gpsValue}");
                        }

                        if (BackgroundMode) Thread.Sleep(40);
                        else Thread.Sleep(5);
                    }
                    if (_disposeRequest) return;
                    // The hourly aggregate is built without forcing a rebuild, even when
                    // forcedRebuild was requested.
                    partialOptions.ForceCacheRebuild = false;
                    // The zero-width range is passed as is with interval 3600; only the inertia
                    // and line graph steps stretch it to a full hour.
                    ProcessAllDefs(cacheRepo, partialOptions, timeRange, pmus, campaignRefPmuLists, customPmuLinks, powerlines, quantities, 3600);
                    _log.Info($" ... processed 1h interval {timeRange.Start.ToDateTimeUtc()}, gps = {gpsValue}");
                }
            }
        }
            }

        /// <summary>
        /// Builds one time range at one interval given in seconds. A non-empty quantities list
        /// limits the work to those quantities: _vadd ones go through the line graph and the rest
        /// are built per device. Otherwise the full set runs in order: common channels per device,
        /// optional virtual devices, campaign angles, inertia, then line differences. A stop check
        /// returns at once and leaves later steps undone.
        /// </summary>
        private void ProcessAllDefs(ICachedAggregateValuesRepo cacheRepo, TrendDataGeneratorSettings options, Range<long> partialRange, List<int> pmus, List<CampaignRefPmuInfo> campaignRefPmuLists, List<CustomPmuLink> customPmuLinks, List<C37powerLine> powerlines, string[] quantities, int interval)
        {
            _log.Debug($"Building cache for interval {partialRange.Start.ToDateTimeUtc():yyyy-MM-dd HH:mm:ss} to {partialRange.End.ToDateTimeUtc():yyyy-MM-dd HH:mm:ss}, Interval = {interval}, Include invalid gps = {options.IncludeInvalidGps} ...");
            // Copied because the steps below overwrite devices, reference and definitions, while
            // the caller reuses its settings for the next slice and interval.
            options = options.Clone();
            if (quantities != null && quantities.Length > 0)
            {
                // check if we need to build diff cache
                var diffQtys = quantities.Where(q => q.EndsWith("_vadd")).ToArray();
                if (diffQtys.Length > 0)
                {
                    // Drops the _vadd names so the per-device pass below gets only the rest; if
                    // every name was _vadd, its definition list is empty.
                    quantities = quantities.Where(q => !q.EndsWith("_vadd")).ToArray();
                    var tg = new LineTrendGraph(_repofactory, _trendsettings);
                    // Lines with at least one end among the given devices and neither end
                    // disabled.
                    var plist = powerlines.Where(pl => pl.EnumeratePmus().Any(pm => pmus.Contains(pm))).Where(pl => !pl.LeftPmuDisabled && !pl.RightPmuDisabled).ToList();
                    _log.Debug("Building cache for custom list of diff quantities: " + diffQtys.StringJoin(',') + ", powerlines:  " + plist.Select(l => l.Name).StringJoin(','));
                    foreach (var line in plist)
                    {
                        var range = partialRange;
                        // Graph requests use an interval of at least 120 s; the per-device pass
                        // below keeps the interval it was given.
                        var lineInterval = Math.Max(interval, 120);
                        // Stretches a range shorter than one interval to exactly one interval. The
                        // zero-width hourly range at 3600 becomes a full hour; a 300 s slice at
                        // 120 s is left as is.
                        if (range.End - range.Start < lineInterval * 10000000L) range = range.MoveEnd(range.Start + lineInterval * 10000000L);
                        // Times are passed to the graph as ISO-8601 UTC strings with milliseconds.
                        var parms = new TrendGraph.RequestParams
                        {
                            devices = new[] { (int)line.Id },
                            channels = diffQtys,
                            startTime = range.Start.ToDateTimeUtc().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            endTime = range.End.ToDateTimeUtc().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        };
                        // A non-null result is an error message; that line is then only logged and
                        // skipped.
                        var validationResult = tg.ValidateParams(parms, UserRestrictions.None());
                        if (validationResult != null) _log.Error("Error validating diff params: " + validationResult);
                        else
                        {
                            parms.returnMinMaxAvg = true;
                            // One-minute aggregate windows below hourly intervals and one-hour
                            // windows for the hourly pass, both in ticks.
                            parms.aggregateWindowSize = interval < 3600 ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerHour;
                            _log.Debug(" - building hops diff cache for pmus ", CommaSeparatedIntListSerializer.WithDashes.Serialize(parms.devices, ","));
                            // The returned graphs are not kept here; the stop flag check is passed
                            // along with the request.
                            tg.GetGraphs(parms, () => _disposeRequest);
                        }
                        if (_disposeRequest) return;
                        if (BackgroundMode && plist.Count > 1) Thread.Sleep(10);
                        if (_disposeRequest) return;
                    }
                }

                // Custom quantities are built without any reference device or vector.
                options.RefPmu = 0;
                options.RefPhase = null;
                options.RefVector = AnalysisVectorType.None;
                options.RequestedDefinitions.Clear();
                options.RequestedDefinitions.AddRange(GetDefs(quantities));

                _log.Debug(" - building custom quantities for ", pmus.Count(), " pmus");

                foreach (var pmu in pmus)
                {
                    try
                    {
                        // One device per call, so a failure is logged for that device and the loop
                        // continues with the next.
                        options.Devices.Clear();
                        options.Devices.Add(pmu);
                        cacheRepo.GetAggregatesForValueDefinitions(_generator, partialRange, options, interval, () => _disposeRequest, _profilerFn);
                        if (_disposeRequest) return;
                        // The longer sleep applies only in background mode with more than one
                        // device.
                        if (BackgroundMode && pmus.Count > 1) Thread.Sleep(5);
                        else Thread.Sleep(1);
                        if (_disposeRequest) return;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("ERROR while getting aggregates for pmu " + pmu + ", custom quantities " + quantities.StringJoin(", "), ex);
                    }
                }
            }
            else
            {
                var st1 = Stopwatch.StartNew();
                options.RefPmu = 0;
                options.RefPhase = null;
                options.RefVector = AnalysisVectorType.None;
                options.RequestedDefinitions.Clear();
                // Common channel definitions from TrendChannels.
                options.RequestedDefinitions.AddRange(GetCachedDefs());

                _log.Debug(" - building common quantities for ", pmus.Count(), " pmus");

                foreach (var pmu in pmus)
                {
                    try
                    {
                        options.Devices.Clear();
                        options.Devices.Add(pmu);
                        cacheRepo.GetAggregatesForValueDefinitions(_generator, partialRange, options, interval, () => _disposeRequest, _profilerFn);
                        if (_disposeRequest) return;
                        if (BackgroundMode && pmus.Count > 1) Thread.Sleep(5);
                        else Thread.Sleep(1);
                        if (_disposeRequest) return;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("ERROR while getting aggregates for pmu " + pmu, ex);
                    }
                }
                st1.Stop();
                var st2 = Stopwatch.StartNew();
                // Two fixed virtual device ids get only ptot and qtot, and only while this setting
                // is on.
                if (_trendsettings.Pmu10000Istra)
                {
                    var virtPmus = new[] {10000, 10001};
                    foreach (var virtPmu in virtPmus)
                    {
                        try
                        {
                            options.RefPmu = 0;
                            options.RefPhase = null;
                            options.RefVector = AnalysisVectorType.None;
                            options.RequestedDefinitions.Clear();
                            options.RequestedDefinitions.AddRange(GetDefs(new[] {"ptot", "qtot"}));
                            _log.Debug(" - building common quantities for virtual pmu #", virtPmu);
                            options.Devices.Clear();
                            options.Devices.Add(virtPmu);
                            cacheRepo.GetAggregatesForValueDefinitions(_generator, partialRange, options, interval, () => _disposeRequest, _profilerFn);
                            if (_disposeRequest) return;
                            if (BackgroundMode && virtPmus.Length > 1) Thread.Sleep(5);
                            else Thread.Sleep(1);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("ERROR while getting aggregates for virt. pmu #" + virtPmu, ex);
                        }
                    }
                }
                st2.Stop();

                var st3 = Stopwatch.StartNew();
                // One call per campaign reference list, covering all its devices together, with
                // RefPmu set to the list's reference device and RefVector set to AvgPmuUangle.
                foreach (var clist in campaignRefPmuLists)
                {
                    if (_disposeRequest) return;
                    options.RefPmu = clist.RefPmu;
                    options.RefVector = AnalysisVectorType.AvgPmuUangle;
                    options.RefPhase = null;
                    options.RequestedDefinitions.Clear();
                    // A single angle definition whose parent is an identical definition.
                    options.RequestedDefinitions.Add(new ValueDefinition(QuantityType.Angle, AnalysisVectorType.AvgPmuUangle, AnalysisProperty.Fundamental, 0) { ParentValue = new ValueDefinition(QuantityType.Angle, AnalysisVectorType.AvgPmuUangle, AnalysisProperty.Fundamental, 0) });
                    options.Devices.Clear();
                    options.Devices.AddRange(clist.AllPmus);
                    _log.Debug(" - building campaign cache for pmus ", CommaSeparatedIntListSerializer.WithDashes.Serialize(options.Devices, ","), ", ref pmu ", options.RefPmu);
                    // Uses a newly obtained self-managed cache repo rather than cacheRepo.
                    _repofactory.GetSelfManagedRepo<ICachedAggregateValuesRepo>().GetAggregatesForValueDefinitions(_generator, partialRange, options, interval, () => _disposeRequest, _profilerFn);
                    if (_disposeRequest) return;
                    if (BackgroundMode) Thread.Sleep(10);
                    else Thread.Sleep(1);
                }
                st3.Stop();

                if (!SkipInertia)
                {
                    var ig = new InertiaTrendGraph(_repofactory, _trendsettings);
                    // Inertia is requested per custom link, addressed by the link's line id.
                    foreach (var cp in customPmuLinks)
                    {
                        var range = partialRange;
                        // Same minimum interval and range stretching as in the line-difference
                        // step.
                        interval = Math.Max(interval, 120);
                        if (range.End - range.Start < interval * 10000000L) range = range.MoveEnd(range.Start + interval * 10000000L);
                        var ip = new TrendGraph.RequestParams
                        {
                            devices = new[] { cp.LineId },
                            channels = InertiaChannels,
                            startTime = range.Start.ToDateTimeUtc().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            endTime = range.End.ToDateTimeUtc().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        };
                        var validationResult = ig.ValidateParams(ip, UserRestrictions.None());
                        if (validationResult != null) _log.Error("Error validating inertia params: " + validationResult);
                        else
                        {
                            ip.returnMinMaxAvg = true;
                            ip.aggregateWindowSize = interval < 3600 ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerHour;
                            _log.Debug(" - building hops inercija cache for pmus ", CommaSeparatedIntListSerializer.WithDashes.Serialize(ip.devices, ","), ", ref pmu ", cp.SecondaryPmu);
                            ig.GetGraphs(ip, () => _disposeRequest);
                        }
                        if (BackgroundMode) Thread.Sleep(5);
                        if (_disposeRequest) return;
                    }
                }

                if (!SkipInertia)
                {
                    var tg = new LineTrendGraph(_repofactory, _trendsettings);
                    // Power lines were already limited to the given devices when they were loaded;
                    // here lines with a disabled end are skipped.
                    foreach (var line in powerlines.Where(l => !l.LeftPmuDisabled && !l.RightPmuDisabled))
                    {
                        var range = partialRange;
                        interval = Math.Max(interval, 120);
                        if (range.End - range.Start < interval * 10000000L) range = range.MoveEnd(range.Start + interval * 10000000L);
                        var parms = new TrendGraph.RequestParams
                        {
                            devices = new[] { (int)line.Id },
                            channels = DiffChannels,
                            startTime = range.Start.ToDateTimeUtc().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            endTime = range.End.ToDateTimeUtc().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        };
                        var validationResult = tg.ValidateParams(parms, UserRestrictions.None());
                        if (validationResult != null) _log.Error("Error validating diff params: " + validationResult);
                        else
                        {
                            parms.returnMinMaxAvg = true;
                            parms.aggregateWindowSize = interval < 3600 ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerHour;
                            _log.Debug(" - building hops diff cache for pmus ", CommaSeparatedIntListSerializer.WithDashes.Serialize(parms.devices, ","));
                            tg.GetGraphs(parms, () => _disposeRequest);
                        }
                        if (BackgroundMode) Thread.Sleep(10);
                        if (_disposeRequest) return;
                    }
                }
            }
        }

        /// <summary>
        /// Expands each channel name into its value definitions and flattens them. The result is
        /// lazy, so the conversion runs when AddRange enumerates it.
        /// </summary>
        private IEnumerable<ValueDefinition> GetDefs(IEnumerable<string> qtys)
        {
            return qtys.SelectMany(t => ValueDefNameHelper.GetDefinitionsFromChannelName(t, true, false));
        }

        /// <summary>
        /// Definitions for the common TrendChannels list.
        /// </summary>
        private IEnumerable<ValueDefinition> GetCachedDefs()
        {
            return GetDefs(TrendChannels);
        }
    }
}
