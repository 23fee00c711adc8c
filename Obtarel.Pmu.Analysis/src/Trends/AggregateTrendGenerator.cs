/*
 * Produces aggregated trend channels for a time range. It first adjusts the generator settings and
 * gets interpolated actual values from a trend generator built through the provider. It then
 * expands the requested value definitions and hands everything to an Aggregator with the interval
 * converted to ticks. A profiler factory, by default a debug stopwatch writing to this class's
 * log, is passed to both the trend generator and the Aggregator.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class AggregateTrendGenerator : IAggregateTrendGenerator
    {
        private readonly IRepoFactory _repoFactory;
        private readonly TrendDataGeneratorProvider _trendGenProvider;
        private readonly IValueDefsProvider _valueDefsProvider;
        private readonly Func<string, IDisposable> _profilerFn;

        private static readonly ILog Log = LogManager.GetLogger(typeof(AggregateTrendGenerator));

        public AggregateTrendGenerator(IRepoFactory repoFactory, TrendDataGeneratorProvider trendGenProvider,
            IValueDefsProvider valueDefsProvider, Func<string, IDisposable> profilerFn = null)
        {
            _repoFactory = repoFactory;
            _valueDefsProvider = valueDefsProvider;
            _trendGenProvider = trendGenProvider;
            // With no profiler factory supplied, each profiled section is timed by a
            // DebugStopwatch that logs under this class.
            _profilerFn = profilerFn ?? (s => new DebugStopwatch(Log, s));

        }

        public System.Collections.Generic.List<AggregateChannel> GetAggregatesForSpecificChannels(Range<long> timeRange, AggregateTrendGeneratorSettings aggregateSettings)
        {
            var genSettings = aggregateSettings.GeneratorSettings;
            // The caller's original GPS flag is captured before any override, and this captured
            // value is what the Aggregator receives.
            bool includeInvalidGps = genSettings.IncludeInvalidGps;

            // ensure that we process all values for all frames, specifically GPS validity
            if (aggregateSettings.AlwaysProcessInvalidGps && !genSettings.IncludeInvalidGps)
            {
                // The settings are cloned before forcing the flag, so the caller's settings object
                // is not modified.
                genSettings = genSettings.Clone();
                genSettings.IncludeInvalidGps = true;
            }

            // Values are generated with the possibly overridden settings, so frames with invalid
            // GPS are included whenever AlwaysProcessInvalidGps is set.
            var valuesInterpolator = _trendGenProvider(genSettings, _profilerFn).GetActualValues(timeRange);
            var aggregator = new Aggregator(_profilerFn);

            var defs = _valueDefsProvider.CreateValueDefs(_repoFactory, genSettings, genSettings.RequestedDefinitions).ToList();
            // The interval is converted from seconds to ticks at 10,000,000 ticks per second, so a
            // 10 s interval becomes 100,000,000 ticks.
            var result = aggregator.GetAggregatesForSpecificChannels(
                timeRange,
                defs,
                aggregateSettings.AggregateIntervalInSeconds * TimeSpan.TicksPerSecond,
                valuesInterpolator,
                includeInvalidGps
                );
            return result;
        }
    }
}
