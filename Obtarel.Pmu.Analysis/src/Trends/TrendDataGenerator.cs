/*
 * Expands a set of requested PMU trend definitions into the definitions to calculate and the raw
 * channels to read from the database, then computes trend values for a time range. The constructor
 * fixes both lists once. Each GetActualValues call builds a fresh MultipleChannelCalculator whose
 * value getters, estimation settings and device setup/group lookups are bound to that range. The
 * calculator pulls measurements through GetMeasurementsDb, where a background task reads time
 * chunks from the database and a bounded queue hands them to the enumerating caller. The getter
 * factories swap in NaN getters, neutral-based getters or negated getters depending on settings
 * and device flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Analysis.Prony;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    /// Definition expansion runs once in the constructor, so a new instance is needed whenever the
    /// requested definitions or devices change.
    /// </summary>
    public class TrendDataGenerator : ITrendDataGenerator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TrendDataGenerator));

        private readonly IRepoFactory _repoFactory;

        /// <summary>
        /// Wraps named steps such as "Fetch from db"; each returned disposable is disposed when its
        /// step ends.
        /// </summary>
        private readonly Func<string, IDisposable> _profilerFn;
        private readonly TrendDataGeneratorSettings _settings;
        private readonly IValueDefsProvider _valdefsProvider;
        /// <summary>
        /// Optional; when null, estimation settings are derived per calculator from the Prony
        /// settings and the device setup at the end of the range.
        /// </summary>
        private readonly Func<ValueDefinition, EstimationSettings> _estimationSettProvider;
        private readonly IModeCache _modeCache;

        /// <summary>
        /// Returns the live list filled by IncludeAdditionalDefinitions, not a copy; it holds every
        /// definition to calculate, including those that are not stored in the database.
        /// </summary>
        public List<ValueDefinition> DefinitionsToProcess
        {
            get { return _additionalDefs; }
        }

        /// <summary>
        /// The channels the database query is restricted to; it is never empty once construction
        /// succeeds.
        /// </summary>
        public List<SimpleValueDefinition> DefinitionsToLoadFromDb
        {
            get { return _definitionsToLoadFromDb; }
        }

        private readonly List<ValueDefinition> _additionalDefs = new List<ValueDefinition>();
        private readonly List<SimpleValueDefinition> _definitionsToLoadFromDb = new List<SimpleValueDefinition>();

        /// <summary>
        /// Throws ArgumentException "no channels selected" when expansion leaves nothing to load
        /// from the database.
        /// </summary>
        public TrendDataGenerator(IRepoFactory repoFactory, TrendDataGeneratorSettings settings, IValueDefsProvider valdefsProvider, Func<ValueDefinition, EstimationSettings> estimationSettProvider = null, IModeCache modeCache = null, Func<string, IDisposable> profilerFn = null)
        {
            repoFactory.ThrowIfNull("repoFactory");
            settings.ThrowIfNull("settings");
            valdefsProvider.ThrowIfNull("valdefsProvider");

            _repoFactory = repoFactory;
            _settings = settings.Clone();
            _valdefsProvider = valdefsProvider;
            _estimationSettProvider = estimationSettProvider;
            _modeCache = modeCache ?? InMemoryModeCache.Instance;
            _profilerFn = profilerFn ?? (s => Profiler.Step(s));

            // Must come last, because the expansion reads _settings and _repoFactory and may query
            // measurement groups through the repository.
            IncludeAdditionalDefinitions();
        }

        /// <summary>
        /// Builds definitionsToRead (full definitions, later DefinitionsToProcess) and defsToRead
        /// (simple channels, later DefinitionsToLoadFromDb); both are hash sets, so a channel added
        /// by several rules is kept once.
        /// </summary>
        private void IncludeAdditionalDefinitions()
        {
            // Adds the parent of each request whose processing is not vector math, skipping
            // requests without a parent.
            var defsToProcess = new HashSet<ValueDefinition>(_settings.RequestedDefinitions
                .Concat(_settings.RequestedDefinitions.Where(r => !r.Processing.IsVectorMath()).Select(r => r.ParentValue).NonNull()))
                .ToList();

            var definitionsToRead = new HashSet<ValueDefinition>(defsToProcess);

            // A reference vector needs a reference voltage: a symmetry type uses that vector at
            // phase 0; any other type uses phase-to-neutral voltage at RefPhase, or phase 1 when
            // RefPhase is null.
            if (_settings.RefVector != 0)
            {
                if (_settings.RefVector.IsSymmetry())
                {
                    definitionsToRead.Add(new ValueDefinition()
                    {
                        Quantity = QuantityType.Voltage,
                        VectorType = _settings.RefVector,
                        Property = AnalysisProperty.Analog,
                        PhaseNumber = 0
                    });
                }
                else
                {
                    definitionsToRead.Add(new ValueDefinition()
                    {
                        Quantity = QuantityType.Voltage,
                        VectorType = AnalysisVectorType.Pn,
                        Property = AnalysisProperty.Analog,
                        PhaseNumber = _settings.RefPhase ?? 1
                    });
                }
            }

            // Prony processing with no voltage in the set gets the phase-to-phase voltage
            // frequency added.
            if (defsToProcess.Any(ch => ch.Processing.IsProny()))
            {
                if (!defsToProcess.Any(d => d.Quantity == QuantityType.Voltage))
                    definitionsToRead.Add(new ValueDefinition()
                    {
                        Quantity = QuantityType.Voltage,
                        VectorType = AnalysisVectorType.Pp,
                        Property = AnalysisProperty.Frequency
                    });
            }

            // Each analog current gets a matching voltage. With no symmetry and RefPhase null, a
            // phase-2 current pulls in phase-to-neutral voltage phase 2.
            foreach (var d in defsToProcess.Where(ch => ch.Quantity == QuantityType.Current && ch.Property == AnalysisProperty.Analog))
            {
                if (d.VectorType.IsSymmetry() || _settings.RefVector.IsSymmetry())
                {
                    definitionsToRead.Add(new ValueDefinition()
                    {
                        Quantity = QuantityType.Voltage,
                        VectorType = d.VectorType,
                        Property = AnalysisProperty.Analog,
                        PhaseNumber = 0
                    });
                }
                else
                {
                    var phase = _settings.RefPhase ?? d.PhaseNumber;
                    definitionsToRead.Add(new ValueDefinition()
                    {
                        Quantity = QuantityType.Voltage,
                        VectorType = AnalysisVectorType.Pn,
                        Property = AnalysisProperty.Analog,
                        PhaseNumber = phase
                    });
                }
            }

            // Only definitions that ExistsAsDbQuantity accepts are read directly; calculated ones
            // reach the database only through the channels added below.
            var defsToRead = new HashSet<SimpleValueDefinition>(definitionsToRead.Where<ValueDefinition>(ExistsAsDbQuantity));
            // Phase-to-phase, RMS and raw values are composed from per-phase channels, so their
            // phases are added in the loop below.
            var defsDirect = definitionsToRead.Where(ch => ch.VectorType == AnalysisVectorType.Pp || ch.VectorType == AnalysisVectorType.Rms || ch.VectorType == AnalysisVectorType.Raw).ToList();

            bool calcSequenceImpedence = false;
            bool forceNeutral = false;

            // calcSequenceImpedence ends true only if every listed device carries Acs37 or has
            // firmware 0; forceNeutral ends true if at least one device does.
            if (_settings.TrendSettings.C37useNeutralForPosSymm)
            {
                calcSequenceImpedence = true; // actually check all devices

                var measGroupRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                foreach (var deviceId in GetListOfDevices())
                {
                    var grp = measGroupRepo.GetLastMeasurementGroupForDevice(deviceId);

                    if (!grp.PmuProperties.IsFlagSet(PmuProperties.Acs37) && grp.Fw.ProgramFw != 0)
                    {
                        calcSequenceImpedence = false;
                    }
                    else forceNeutral = true;
                }
            }
            // Sfi and Rofi need frequency and analog channels of voltage and current on phases 1
            // to 3.
            if (defsToProcess.Any(c => (c.Quantity == QuantityType.Sfi) || (c.Quantity == QuantityType.Rofi)))
            {
                for (int i = 1; i <= 3; ++i)
                {
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Voltage, AnalysisVectorType.Pn, AnalysisProperty.Frequency, i));
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Voltage, AnalysisVectorType.Pn, AnalysisProperty.Analog, i));
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Current, AnalysisVectorType.Pn, AnalysisProperty.Frequency, i));
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Current, AnalysisVectorType.Pn, AnalysisProperty.Analog, i));
                }
            }

            // These flags record whether a voltage or current other than phase-to-phase is
            // processed, which then needs the individual phases.
            var containsVoltage = defsToProcess.Any(c => (c.Quantity == QuantityType.Voltage) && (c.VectorType != AnalysisVectorType.Pp));
            var containsCurrent = defsToProcess.Any(c => (c.Quantity == QuantityType.Current) && (c.VectorType != AnalysisVectorType.Pp));

            foreach (var def in defsDirect)
            {
                var q = def.Quantity;
                // Phase 0 is read as the neutral channel of the same quantity and property.
                if ((_settings.TrendSettings.C37useNeutralForPosSymm) && (forceNeutral))
                {
                    defsToRead.Add(new SimpleValueDefinition(q, AnalysisVectorType.Pn, def.Property, 0));
                }

                // Phases 1 to 3 are skipped only when all hold: the definition is phase-to-phase,
                // the neutral setting is on, every device passed the check above, and no
                // non-phase-to-phase voltage or current of that quantity is processed. A lone
                // phase-to-phase voltage on all-Acs37 devices thus reads only phase 0.
                if ((def.VectorType != AnalysisVectorType.Pp) || (!_settings.TrendSettings.C37useNeutralForPosSymm) || (!calcSequenceImpedence) || ((def.Quantity == QuantityType.Voltage) && (containsVoltage)) || ((def.Quantity == QuantityType.Current) && (containsCurrent)))
                {
                    for (int i = 1; i <= 3; ++i)
                    {
                        defsToRead.Add(new SimpleValueDefinition(q, AnalysisVectorType.Pn, def.Property, i));
                    }
                }
            }

            // Calculated quantities need frequency channels: all voltage and current phases 0 to 3
            // if any uses a non-phase-to-neutral vector, otherwise just the phase of each such
            // definition (phase 2 yields voltage and current frequency phase 2).
            var nonDatabaseDefs = definitionsToRead.Where(ch => !ch.Quantity.IsDatabaseQuantity()).ToList();

            if (nonDatabaseDefs.Any(p => p.VectorType != AnalysisVectorType.Pn))
            {
                for (int i = 0; i <= 3; i++)
                {
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Voltage, AnalysisVectorType.Pn, AnalysisProperty.Frequency, i));
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Current, AnalysisVectorType.Pn, AnalysisProperty.Frequency, i));
                }
            }
            else
            {
                foreach (var x in nonDatabaseDefs)
                {
                    var v = x.PhaseNumber;
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Voltage, AnalysisVectorType.Pn, AnalysisProperty.Frequency, v));
                    defsToRead.Add(new SimpleValueDefinition(QuantityType.Current, AnalysisVectorType.Pn, AnalysisProperty.Frequency, v));
                }
            }

            DefinitionsToProcess.AddRange(definitionsToRead);
            DefinitionsToLoadFromDb.AddRange(defsToRead);

            // Runs after both lists are filled, so a failed construction leaves them populated but
            // the instance is never returned.
            if (DefinitionsToLoadFromDb.Count == 0)
            {
                throw new ArgumentException("no channels selected");
            }
        }

        /// <summary>
        /// Rejects symmetry vectors, known quantities that are not database quantities, and Prony
        /// or projected-impedance processing; an Unknown quantity passes the quantity check.
        /// </summary>
        bool ExistsAsDbQuantity(ValueDefinition c)
        {
            if (c.VectorType.IsSymmetry()) return false;
            if ((c.Quantity != QuantityType.Unknown) && (!c.Quantity.IsDatabaseQuantity())) return false;
            if ((c.Processing.IsProny()) || (c.Processing == AnalysisProcessing.ProjectedImpedance)) return false;

            return true;
        }

        /// <summary>
        /// A new calculator per call binds its device setup and group lookups to this range.
        /// </summary>
        public IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> GetActualValues(Range<long> timeRange)
        {
            var multipleAnalyzer = CreateMultipleChannelCalculator(timeRange);
            return GetActualValues(timeRange, multipleAnalyzer);
        }

        public IEnumerable<ValueDefinition> CreateValueDefs(IBasicGeneratorSettings settings, IEnumerable<ValueDefinition> defs)
        {
            return _valdefsProvider.CreateValueDefs(_repoFactory, _settings, defs);
        }

        /// <summary>
        /// Both the processing list and the requested list go through the value-definitions
        /// provider before the calculator reads measurements through GetMeasurementsDb.
        /// </summary>
        private IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> GetActualValues(Range<long> timeRange, MultipleChannelCalculator multipleAnalyzer)
        {
            var toProcess = CreateValueDefs(_settings, DefinitionsToProcess).ToList();
            var reqdefs = CreateValueDefs(_settings, _settings.RequestedDefinitions).ToList();
            return multipleAnalyzer.GetValues(GetMeasurementsDb, timeRange, toProcess, reqdefs, GetAnalysisOptions(_settings));
        }

        /// <summary>
        /// Overridable hook; the default takes the options from TrendGraph.
        /// </summary>
        public virtual TrendAnalysisOptions GetAnalysisOptions(TrendDataGeneratorSettings reqParams)
        {
            return TrendGraph.GetAnalysisOptions(reqParams);
        }

        /// <summary>
        /// With Pmu10000Istra on and any power quantity requested, device 10000 or 10001 in the
        /// list pulls in every missing member of its group list; otherwise the configured list is
        /// returned as is.
        /// </summary>
        private IEnumerable<int> GetListOfDevices()
        {
            var deviceIds = _settings.Devices;

            if (_settings.TrendSettings.Pmu10000Istra)
            {
                if (_settings.RequestedDefinitions.Any(d => d.Quantity.IsQuantityPower()))
                {
                    if (_settings.Devices.Contains(10000))
                    {
                        if (!MultipleChannelCalculator.Istra10000PmusAll.All(_settings.Devices.Contains))
                        {
                            // Replaces the variable with a new list so the Add calls below leave
                            // _settings.Devices unchanged.
                            deviceIds = deviceIds.ToList();

                            foreach (var id in MultipleChannelCalculator.Istra10000PmusAll)
                            {
                                if (!deviceIds.Contains(id)) deviceIds.Add(id);
                            }
                        }
                    }

                    if (_settings.Devices.Contains(10001))
                    {
                        if (!MultipleChannelCalculator.Istra10001PmusAll.All(_settings.Devices.Contains))
                        {
                            deviceIds = deviceIds.ToList();

                            foreach (var id in MultipleChannelCalculator.Istra10001PmusAll)
                            {
                                if (!deviceIds.Contains(id)) deviceIds.Add(id);
                            }
                        }
                    }
                }
            }
            return deviceIds;
        }

        /// <summary>
        /// recreatable calculator
        /// </summary>
        public virtual MultipleChannelCalculator CreateMultipleChannelCalculator(Range<long> timeRange)
        {
            // Uses the expanded device list, so the setup and group lookups also cover devices
            // added by GetListOfDevices.
            var deviceIds = GetListOfDevices().ToList();
            MeasurementSetupProvider measSetupProvider = new MeasCacheHelper(_repoFactory, false).CreateRangeMeasSetupProvider(deviceIds, timeRange);
            MeasurementGroupProvider measGroupProvider = new MeasCacheHelper(_repoFactory, false).CreateRangeMeasGroupProvider(deviceIds, timeRange);
            Func<ValueDefinition, ISimpleValueGetter> getterProvider = CreateGetterProvider(measSetupProvider, measGroupProvider, _settings);
            Func<ValueDefinition, IVectorValueGetter> vectorGetterProvider = CreateVectorGetterProvider(measSetupProvider, measGroupProvider, _settings);

            // Without an injected provider, each definition's estimation settings use its device
            // setup and group as of the end of the range.
            Func<ValueDefinition, EstimationSettings> settingsProvider = _estimationSettProvider ??
                    (vd => GetEstimationSettings(vd, measSetupProvider, measGroupProvider, timeRange.End));

            Func<ValueDefinition, DistanceProtectionSettings> distProtSettProvider = DistanceProtectionSettingsProvider.Create(_repoFactory);

            return new MultipleChannelCalculator(getterProvider, vectorGetterProvider, settingsProvider, distProtSettProvider, _modeCache, _profilerFn);
        }

        protected virtual EstimationSettings GetEstimationSettings(ValueDefinition valdef, MeasurementSetupProvider setupProv, MeasurementGroupProvider groupProv, long timestamp)
        {
            // Any estimation type above Rapid is replaced by Prony; Rapid and lower values are
            // kept.
            var est = _settings.Prony.EstimationType <= EstimationAlgorithm.Rapid ? _settings.Prony.EstimationType : EstimationAlgorithm.Prony;
            var ord = _settings.Prony.Order;
            var winSize = _settings.Prony.WindowSize;
            var useUnfiltered = _settings.Prony.UseUnfiltered;

            return EstimationSettingsGenerator.Create(est, ord, winSize, useUnfiltered, valdef, groupProv(valdef.PmuId, timestamp), setupProv(valdef.PmuId, timestamp));
        }

        /// <summary>
        /// Producer/consumer: a background task fetches one list per time chunk, and this iterator
        /// yields the items in order. Nothing starts until enumeration begins, and the task's
        /// errors surface only after all queued data has been yielded.
        /// </summary>
        public IEnumerable<IPmuMeasurement> GetMeasurementsDb(Range<long> timeRange, IEnumerable<int> orderedPmus)
        {
            // A capacity of 3 makes the producer block after three unconsumed chunks, which caps
            // the memory held ahead of the caller.
            using (var blockingCollection = new BlockingCollection<List<SimplePmuMeasurement>>(3))
            {
                var cts = new CancellationTokenSource();
                var token = cts.Token;
                Exception error = null;
                Task.Run(() =>
                {
                    try
                    {
                        // Chunk size follows the number of PMUs and the full-fps setting; see
                        // SplitRanges.
                        foreach (var range in SplitRanges(orderedPmus.ToList(), timeRange, _settings.ReturnFullFps))
                        {
                            List<SimplePmuMeasurement> measurements;

                            FrameExportOptions options = FrameExportOptions.None;
                            // Compensation and invalid-GPS flags are added to the export options
                            // unless the settings disable them.
                            if (!_settings.NoCompensation) options |= FrameExportOptions.AmplitudeCompensationsAndFrequencyMultipliers | FrameExportOptions.DeltaPhiCompOnly;
                            if (_settings.IncludeInvalidGps) options |= FrameExportOptions.AllowInvalidGps;

                            using (_profilerFn("Fetch from db"))
                            using (var session = _repoFactory.OpenSession())
                                measurements = session.GetRepo<IMeasurementPacketRepo>().GetSortedMeasurementsForValueDefinitionsOnly(orderedPmus, range, DefinitionsToLoadFromDb, _settings.ReturnFullFps, options, _settings.TargetExportFps).ToList();

                            // Passing the token lets cancellation from the consumer's finally
                            // release an Add that is blocked on a full queue; the resulting
                            // exception is caught below like any other.
                            blockingCollection.Add(measurements, token);
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                        Log.Error(e);
                    }
                    finally
                    {
                        try
                        {
                            // Always marks the queue complete so the consuming loop ends even
                            // after a failure.
                            blockingCollection.CompleteAdding();
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                    }
                });

                // If the caller stops enumerating early, the producer is cancelled before the using
                // block disposes the collection. A producer error is rethrown once all read data
                // has been returned.
                try
                {
                    foreach (var listMeas in blockingCollection.GetConsumingEnumerable())
                    {
                        var count = listMeas.Count;
                        for (var i = 0; i < count; i++)
                            yield return listMeas[i];
                    }
                }
                finally
                {
                    cts.Cancel();
                }

                // ExceptionDispatchInfo rethrows the producer's exception with its original stack
                // trace.
                if (error != null)
                    ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Chunk length is a day divided by 3 per PMU, divided again by 10 for full fps, truncated
        /// to whole seconds, at least 300 s. Four PMUs give 7200 s, or 720 s at full fps; 100 PMUs
        /// at full fps give 28 s, raised to 300 s.
        /// </summary>
        private IEnumerable<Range<long>> SplitRanges(List<int> pmus, Range<long> timeRange, bool fullFps)
        {
            double stepWeight = 3d * pmus.Count;
            if (fullFps) stepWeight *= 10;

            long step = (long)Math.Ceiling(TimeSpan.TicksPerDay / stepWeight) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;

            if (step < 300 * TimeSpan.TicksPerSecond)
                step = 300 * TimeSpan.TicksPerSecond;

            // Both ends are inclusive and the next chunk starts one second after the previous end.
            // With 300 s steps, 0–1000 s splits into 0–300, 301–601, 602–902 and 903–1000; a start
            // after the end yields nothing.
            for (var stepStart = timeRange.Start; stepStart <= timeRange.End; )
            {
                var stepEnd = stepStart + step;
                if (stepEnd > timeRange.End) stepEnd = timeRange.End;
                yield return new Range<long>(stepStart, stepEnd);
                stepStart = stepEnd + TimeSpan.TicksPerSecond;
            }
        }

        /// <summary>
        /// Checks run in order: hidden currents, device power, the neutral rules for Acs37 devices,
        /// the default getter, and finally inversion.
        /// </summary>
        private Func<ValueDefinition, ISimpleValueGetter> CreateGetterProvider(MeasurementSetupProvider measSetupProvider, MeasurementGroupProvider measGroupProvider, TrendDataGeneratorSettings settings)
        {
            var options = new SimpleValueGetter.SimpleValueGetterOptions() { UnwrapAngles = settings.UnwrapAngles };

            return v =>
            {
                ISimpleValueGetter getter = null;

                // Hiding also covers quantities whose parent chain contains a current-derived
                // quantity.
                if (_settings.HideCurrentForPmus.Contains(v.PmuId) && IsQuantityCurrentOrDerived(v))
                    return new DummyValueGetter(double.NaN);

                if (v.Quantity == QuantityType.DevicePower || v.Quantity == QuantityType.DeviceReactivePower)
                {
                    // Device power is only available from Obtarel devices; others give NaN. The
                    // group is looked up at the current time, not the trend time.
                    var grp = measGroupProvider(v.PmuId, TimeProvider.UtcNow.Ticks);
                    if (!grp.PmuProperties.IsAnyObtarelDevice())
                        return new DummyValueGetter(double.NaN);
                }

                // For Acs37 devices under the second profile flag, RMS and raw values become NaN
                // and Rofi power is computed from the neutral vectors.
                if (_settings.TrendSettings.C37useNeutralForPosSymm)
                {
                    // Like the device-power check, this uses the group at the current time, not at
                    // the trend time.
                    var group = measGroupProvider(v.PmuId, TimeProvider.UtcNow.Ticks);
                    if ((group != null) && (group.PmuProperties.IsFlagSet(PmuProperties.Acs37)))
                    {
                        if (group.PmuProperties.IsFlagSet(PmuProperties.Profiled9062012))
                        {
                            if ((v.VectorType == AnalysisVectorType.Rms) || (v.VectorType == AnalysisVectorType.Raw))
                                return new DummyValueGetter(double.NaN);
                        }

                        if ((group.PmuProperties.IsFlagSet(PmuProperties.Profiled9062012)) &&
                            ((v.Quantity == QuantityType.Power) || (v.Quantity == QuantityType.ReactivePower)))
                        {
                            if (v.VectorType == AnalysisVectorType.Rofi)
                            {
                                getter = new PowerFromNeutralsValueGetter(v);
                            }
                        }

                        // Phase-to-phase is read from the neutral channel, phase 0. v is replaced
                        // by the modified clone, so the inversion check below matches against the
                        // phase 0 definition, not the requested one.
                        if (v.VectorType == AnalysisVectorType.Pp)
                        {
                            v = v.Clone();
                            v.VectorType = AnalysisVectorType.Pn;
                            v.PhaseNumber = 0;
                            getter = SimpleValueGetter.CreateFor(v, measSetupProvider, measGroupProvider, options);
                        }
                    }
                }

                if (getter == null)
                    getter = SimpleValueGetter.CreateFor(v, measSetupProvider, measGroupProvider, options);

                // Inversion requires equal definitions and the same PMU; it wraps whichever getter
                // was chosen and flips the sign.
                if (_settings.DefinitionsToInvert.Any(def => def.Equals(v) && def.PmuId == v.PmuId))
                {
                    getter = new ProjectionValueGetter(getter, (meas, value) => -value);
                }

                return getter;
            };
        }

        /// <summary>
        /// Mirrors CreateGetterProvider for vectors, without the device-power and neutral-power
        /// cases; inversion negates the whole vector.
        /// </summary>
        private Func<ValueDefinition, IVectorValueGetter> CreateVectorGetterProvider(MeasurementSetupProvider measSetupProvider, MeasurementGroupProvider measGroupProvider, TrendDataGeneratorSettings settings)
        {
            return v =>
            {
                IVectorValueGetter getter = null;

                if (_settings.HideCurrentForPmus.Contains(v.PmuId) && IsQuantityCurrentOrDerived(v))
                    return new DummyVectorValueGetter();

                if (_settings.TrendSettings.C37useNeutralForPosSymm)
                {
                    var group = measGroupProvider(v.PmuId, TimeProvider.UtcNow.Ticks);
                    if ((group != null) && (group.PmuProperties.IsFlagSet(PmuProperties.Acs37)))
                    {
                        if (group.PmuProperties.IsFlagSet(PmuProperties.Profiled9062012))
                        {
                            if ((v.VectorType == AnalysisVectorType.Rms) || (v.VectorType == AnalysisVectorType.Raw))
                                return new DummyVectorValueGetter();
                        }

                        if (v.VectorType == AnalysisVectorType.Pp)
                        {
                            v = v.Clone();
                            v.VectorType = AnalysisVectorType.Pn;
                            v.PhaseNumber = 0;
                            getter = VectorValueGetter.CreateFor(v, measSetupProvider, measGroupProvider);
                        }
                    }
                }

                if (getter == null)
                    getter = VectorValueGetter.CreateFor(v, measSetupProvider, measGroupProvider);

                if (_settings.DefinitionsToInvert.Any(def => def.Equals(v) && def.PmuId == v.PmuId))
                {
                    getter = new ProjectionVectorGetter(getter, (meas, value) => value.Negate());
                }

                return getter;
            };
        }

        /// <summary>
        /// Walks the ParentValue chain, so a definition derived from a current counts as current;
        /// null returns false.
        /// </summary>
        public static bool IsQuantityCurrentOrDerived(ValueDefinition vd)
        {
            while (vd != null)
            {
                if (IsQuantityCurrentOrDerived(vd.Quantity)) return true;
                vd = vd.ParentValue;
            }
            return false;
        }

        public static bool IsQuantityCurrentOrDerived(QuantityType q)
        {
            return q == QuantityType.Power ||
                   q == QuantityType.ReactivePower ||
                   q == QuantityType.Current ||
                   q == QuantityType.CurrentSequence ||
                   q == QuantityType.Impedance;
        }

        /// <summary>
        /// Returns the same value for every measurement; used to give NaN for hidden or unavailable
        /// channels.
        /// </summary>
        class DummyValueGetter : ISimpleValueGetter
        {
            private readonly double _value;

            public DummyValueGetter(double val)
            {
                _value = val;
            }

            public double GetValue(IMeasurement measurement)
            {
                return _value;
            }
        }

        class DummyVectorValueGetter : IVectorValueGetter
        {
            /// <summary>
            /// Shared by all instances; returned for every measurement.
            /// </summary>
            static readonly Vector _value = new Vector(double.NaN, double.NaN);

            public Vector GetValue(IMeasurement measurement)
            {
                return _value;
            }
        }

        /// <summary>
        /// Three-phase power from the phase 0 voltage and current vectors: 3·|U|·|I|·cos(Δφ) for
        /// Power, sine for any other quantity. U amplitude 100, I 2, Δφ 0 give 600 active and 0
        /// reactive.
        /// </summary>
        class PowerFromNeutralsValueGetter : ISimpleValueGetter
        {
            private readonly ValueDefinition _definition;

            public PowerFromNeutralsValueGetter(ValueDefinition definition)
            {
                definition.ThrowIfNull("definition");

                _definition = definition;
            }

            public double GetValue(IMeasurement measurement)
            {
                var vecU = GetVector(measurement, QuantityType.Voltage, 0);
                // A missing vector or a NaN angle yields NaN, not zero.
                if ((vecU == null) || (double.IsNaN(vecU.Value.Angle))) return double.NaN;
                var vecI = GetVector(measurement, QuantityType.Current, 0);
                if ((vecI == null) || (double.IsNaN(vecI.Value.Angle))) return double.NaN;

                var vecUval = vecU.Value;
                var vecIval = vecI.Value;
                var dA = vecUval.Angle - vecIval.Angle;
                var thi = _definition.Quantity == QuantityType.Power ? Math.Cos(dA) : Math.Sin(dA);
                return 3F * (vecUval.Amplitude * vecIval.Amplitude) * thi;
            }

            private VectorValue? GetVector(IMeasurement measurement, QuantityType qType, int phaseNo)
            {
                // Casting to nullable makes FirstOrDefault return null when no vector matches, not
                // a default vector.
                return measurement.Vectors.Where(v => (v.Quantity == qType) && (v.PhaseNumber == phaseNo)).Select(v => (VectorValue?)v).FirstOrDefault();
            }
        }
    }
}
