/*
 * Produces trend values for data imported from files. At construction it expands the requested
 * value definitions once. GetActualValues then builds a MultipleChannelCalculator and gives it a
 * getter that loads measurements for the import through InputDataManager. It runs the calculator
 * over those definitions with analysis options taken from TrendGraph. Computed values are read
 * back from each measurement's precomputed OtherValues. Estimation settings come from the injected
 * provider when one is given, and otherwise from the Prony section of the settings.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Analysis.Prony;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.CsvInputData;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class PronyFileDataGenerator : ITrendDataGenerator
    {
        private readonly IModeCache _modecache;
        private readonly TrendDataGeneratorSettings _settings;
        private readonly ImportInfo _importinfo;
        private readonly System.Func<string, System.IDisposable> _profilerFn;
        private readonly System.Func<ValueDefinition, EstimationSettings> _estSettingsProvider;

        public List<ValueDefinition> DefinitionsToProcess { get; }

        public PronyFileDataGenerator(TrendDataGeneratorSettings settings, ImportInfo importInfo        
                                       , System.Func<ValueDefinition, EstimationSettings> estSettingsProvider = null, IModeCache modecache = null
                                       , System.Func<string, System.IDisposable> profilerFn = null)
        {
            _settings = settings;
            _importinfo = importInfo;

            _estSettingsProvider = estSettingsProvider;
            // Without arguments, profiling uses DebugStopwatch and modes are cached in the shared
            // in-memory instance.
            _profilerFn = profilerFn ?? DebugStopwatch.Create;
            _modecache = modecache ?? InMemoryModeCache.Instance;
            // Expanded once here, so later changes to the settings' requested definitions do not
            // reach this instance.
            DefinitionsToProcess = DefaultValDefsProvider.DefaultCreateValueDefs(_settings, _settings.RequestedDefinitions).ToList();
        }

        public IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> GetActualValues(Range<long> timeRange)
        { 
            var mchan = CreateMultipleChannelCalculator(timeRange);

            var measurementsProvider = CreateMeasGetter(DefinitionsToProcess);

            var options = GetAnalysisOptions(_settings);
            // The options object comes from TrendGraph.GetAnalysisOptions and is changed before
            // the calculator sees it.
            options.PronyOptions.IgnoreVoltageLevel = true;
            // The same list is passed as both definition arguments of GetValues.
            return mchan.GetValues(measurementsProvider, timeRange, DefinitionsToProcess, DefinitionsToProcess, options);
        }

        /// <summary>
        /// Builds settings from the global Prony algorithm, order, window size and unfiltered flag
        /// together with the given definition.
        /// </summary>
        protected EstimationSettings GetEstimationSettings(ValueDefinition valdef, long timestamp)
        {
            EstimationAlgorithm order = _settings.Prony.EstimationType;
            int iorder = _settings.Prony.Order;
            int windowsize = _settings.Prony.WindowSize;
            var useUnfiltered = _settings.Prony.UseUnfiltered;
            return EstimationSettingsGenerator.Create(order, iorder, windowsize, useUnfiltered, valdef);
        }

        private MeasurementGetter CreateMeasGetter(IEnumerable<ValueDefinition> defs)
        {
            // The calculator fetches measurements through GetMeasurementsDb.
            return new MeasurementGetter(GetMeasurementsDb);
        }

        /// <summary>
        /// Reads one definition's value out of a measurement's OtherValues. The position is found
        /// once, on the first non-null measurement, and reused for every later one, so all
        /// measurements it sees must list their values in the same order.
        /// </summary>
        internal class LazyComputedValueGetter : ISimpleValueGetter
        {
            private readonly ValueDefinition _vd;
            private int? _index = null;

            public LazyComputedValueGetter(ValueDefinition vd)
            {
                _vd = vd;
            }

            public double GetValue(IMeasurement measurement)
            {
                // A missing measurement gives NaN and leaves the cached position unset.
                if (measurement == null)
                    return double.NaN;
                if (!_index.HasValue)
                {
                    _index = measurement.OtherValues.IndexOf(v => v.ValueDef.Equals(_vd));
                }

                // The measurement must be an IndexablePmuMeasurement, because the as-cast gives
                // null for any other type.
                var otherValues = (measurement as IndexablePmuMeasurement).OtherValuesInd;
                // A definition that was not found (index -1), or a shorter array in a later
                // measurement, gives NaN.
                if (_index.Value < 0 || _index.Value >= otherValues.Length)
                    return double.NaN;
                return otherValues[_index.Value].Value;
            }
        }

        private System.Func<ValueDefinition, ISimpleValueGetter> CreateValueProvider()
        {
            // Each definition gets a new getter, so cached positions are never shared between
            // definitions or calculators.
            return vd =>
            {
                return new LazyComputedValueGetter(vd);
            };
        }

        public TrendAnalysisOptions GetAnalysisOptions(TrendDataGeneratorSettings sett)
        {
            return TrendGraph.GetAnalysisOptions(sett);
        }

        public IEnumerable<IPmuMeasurement> GetMeasurementsDb(Range<long> timeRange, IEnumerable<int> orderedPmus)
        {
            // Loads the import's measurements for the time range and PMUs, limited to the
            // processed definitions and resampled to the target export frame rate.
            var ms = InputDataManager.Instance.GetMeasurements(_importinfo, timeRange, orderedPmus, DefinitionsToProcess, _settings.TargetExportFps, _profilerFn);
            return ms;
        }

        public IEnumerable<ValueDefinition> CreateValueDefs(IBasicGeneratorSettings settings, IEnumerable<ValueDefinition> defs)
        {
            return DefaultValDefsProvider.DefaultCreateValueDefs(settings, defs);
        }

        public MultipleChannelCalculator CreateMultipleChannelCalculator(Range<long> timeRange)
        {                                                        
            var valueProvider = CreateValueProvider();
            // Without an injected provider, settings are built with the end of the requested range
            // as their timestamp.
            var estProvider = _estSettingsProvider ?? Lamb.da((ValueDefinition vd) => GetEstimationSettings(vd, timeRange.End));
            // A dummy distance-protection provider is used here.
            var distProvider = DistanceProtectionSettingsProvider.CreateDummy();
            return new MultipleChannelCalculator(valueProvider, null, estProvider, distProvider, _modecache, _profilerFn);
        }
    }
}
