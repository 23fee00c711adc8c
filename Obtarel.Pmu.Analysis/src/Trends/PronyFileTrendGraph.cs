/*
 * Adapts the Prony trend graph to data imported from files. Each instance sets the flag that
 * disables device and timestamp checks. Aggregates come from an AggregateTrendGenerator built on
 * each request, which uses this class's trend data generator. Both graph transforms label series
 * with device names from the import.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.CsvInputData;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class PronyFileTrendGraph : PronyTrendGraph
    {
        private readonly ImportInfo _importinfo;

        public PronyFileTrendGraph(IRepoFactory repoFactory, ServerTrendSettings trendSettings, ImportInfo importInfo,
            TrendDataGeneratorProvider trendGenProvider = null, TrendPronySettings options = null, IModeCache modeCache = null,
            System.Func<string, System.IDisposable> profilerFn = null)
            : base(repoFactory, trendSettings, trendGenProvider, options, modeCache, null, profilerFn)
        {
            _importinfo = importInfo;
            DoNotCheckDevicesOrTimestamps = true;
        }

        public override CachedResults GetAggregateValues(RequestParams reqParams, System.Func<bool> cancelRequested)
        {
            var settings = CreateDataGeneratorSettings(reqParams);
            // A new aggregate generator and generator provider are built on every call.
            var aggregateGen = new AggregateTrendGenerator(_repoFactory, new TrendDataGeneratorProvider(CreateTrendDataGenerator), new DefaultValDefsProvider());
            // The aggregate window is converted from ticks to whole seconds by truncating
            // division: 15 minutes (9,000,000,000 ticks) gives 900, and a window under one second
            // gives 0.
            var interval = (int)(reqParams.aggregateWindowSize / System.TimeSpan.TicksPerSecond);

            using (_profilerFn("GetAggregatesForValueDefinitionsLegacy"))
            {
                // Invalid-GPS samples are always processed when the request settings include them.
                var generatorSettings = new AggregateTrendGeneratorSettings { GeneratorSettings = settings, AggregateIntervalInSeconds = interval, AlwaysProcessInvalidGps = settings.IncludeInvalidGps };
                var result = new CachedResults(aggregateGen.GetAggregatesForSpecificChannels(reqParams.timeRange, generatorSettings), 0);
                return result;
            }
        }

        private string GetFilePmuName(ValueDefinition vd)
        {
            // Uses the name of the first imported device with a matching PMU id. Without a match,
            // it falls back to "PMU" followed by PmuIdHelper's string form of the id.
            var name = _importinfo.Devices.FirstOrDefault(d => d.PmuId == vd.PmuId)?.Name;
            return name ?? "PMU" + PmuIdHelper.ConvertToString(vd.PmuId);
        }

        protected override List<Graph> TransformFlattenedArraysToGraphs(RequestParams reqParams, IList<MultipleChannelCalculator.SingleChannelMeasurement> flattened,
            System.Func<ValueDefinition, string> customNameProvider = null, System.Func<ValueDefinition, string> customChNameProvider = null)
        {
            // Any caller-supplied name provider is replaced by the import's device names, and the
            // channel name provider is not forwarded.
            return base.TransformFlattenedArraysToGraphs(reqParams, flattened, GetFilePmuName);
        }

        protected override GraphResults TransformAggregatesToGraphs(RequestParams reqParams, CachedResults aggregateData,
            System.Func<ValueDefinition, string> customNameProvider = null, System.Func<ValueDefinition, string> customChNameProvider = null)
        {
            // As above, aggregate graphs always take device names from the import.
            return base.TransformAggregatesToGraphs(reqParams, aggregateData, GetFilePmuName);
        }
    }
}
