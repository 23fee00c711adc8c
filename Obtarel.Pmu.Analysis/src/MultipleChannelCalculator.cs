/*
 * Turns a time-ordered stream of PMU frames into rows of per-channel values. CreateContext turns
 * the channel list into getter objects and groups them by PMU. There are absolute getters, getters
 * relative to a reference, and complex getters that combine other channels. A CalculatorContext
 * then walks the frames: each frame's PMU getters write into one shared value array, and the array
 * is emitted as a row whenever the timestamp changes. GetValues chains the measurement getter,
 * PrefetchAndYield and Process lazily, and FlattenResults turns rows into one series per channel;
 * getters are cached per context, while Prony mode estimators live on the calculator and are
 * shared between contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Analysis.Prony;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis
{
	/// <summary>
	/// Holds the getter providers and the state that outlives one calculation, namely the Prony
	/// mode estimators and the prefetch queue. Each call to CreateContext or GetValues builds a
	/// fresh context over these.
	/// </summary>
	public class MultipleChannelCalculator
	{
		private static readonly ILog Log = Logger.Get<MultipleChannelCalculator>();
		/// <summary>
		/// Wraps a named step for timing; when none is given, a DebugStopwatch is used.
		/// </summary>
		private readonly Func<string, IDisposable> _stepProfiler;
		private readonly Func<ValueDefinition, ISimpleValueGetter> _valueGetterProvider;
		private readonly Func<ValueDefinition, IVectorValueGetter> _vectorGetterProvider;
		private readonly Func<ValueDefinition, EstimationSettings> _estimationSettingsProvider;
		private readonly Func<ValueDefinition, DistanceProtectionSettings> _distanceSettingsProvider;
		private readonly IModeCache _modeCache;
		/// <summary>
		/// Mode estimators keyed by parent channel, estimation algorithm, PMU, fps and decimation.
		/// They are kept across contexts, so a later calculation with the same key reuses the same
		/// ModeEstimationQueue.
		/// </summary>
		private Dictionary<Tuple<ValueDefinition, EstimationAlgorithm, int, int, int>, ModeEstimationQueue> _modeEstimatorByParent = new Dictionary<Tuple<ValueDefinition, EstimationAlgorithm, int, int, int>, ModeEstimationQueue>();
		/// <summary>
		/// Frames read ahead by PrefetchAndYield. It is cleared at the start of each enumeration,
		/// so it holds the frames of one enumeration at a time.
		/// </summary>
		private readonly Queue<IPmuMeasurement> _measurementQueue = new Queue<IPmuMeasurement>();

		/// <summary>
		/// Only the two getter providers are needed. Estimation settings fall back to
		/// EstimationSettingsGenerator when no provider is given or it returns null, and modeCache
		/// is handed as is to every ModeEstimationQueue.
		/// </summary>
		public MultipleChannelCalculator(Func<ValueDefinition, ISimpleValueGetter> valueGetterProvider,
			Func<ValueDefinition, IVectorValueGetter> vectorGetterProvider, Func<ValueDefinition, EstimationSettings> estimationSettingsProvider = null, Func<ValueDefinition, DistanceProtectionSettings> distanceSettingsProvider = null, IModeCache modeCache = null, Func<string, IDisposable> stepProfiler = null)
		{
			_stepProfiler = stepProfiler ?? (s => new DebugStopwatch(s));
			_valueGetterProvider = valueGetterProvider;
			_vectorGetterProvider = vectorGetterProvider;
			_modeCache = modeCache;
			_estimationSettingsProvider = estimationSettingsProvider;
			_distanceSettingsProvider = distanceSettingsProvider;
		}

		public static readonly int[] IstraPmusAll = {202, 203, 204, 205, 209};
		/// <summary>
		/// PMU lists for the combined power channels on PMU ids 10000 and 10001. The All lists name
		/// the PMUs whose frames are loaded and onto which power channels are copied. ToAdd and
		/// ToSubtract name the components that CreateIstraGetters adds and subtracts.
		/// </summary>
		public static readonly int[] Istra10000PmusAll = {202, 203, 204, 205};
		public static readonly int[] Istra10001PmusAll = {202, 203, 204, 205, 209};
		public static readonly int[] Istra10000PmusToAdd = {202, 203, 205};
		public static readonly int[] Istra10000PmusToSubtract = {204};
		public static readonly int[] Istra10001PmusToAdd = {202, 203, 205, 209};
		public static readonly int[] Istra10001PmusToSubtract = {204};

		/// <summary>
		/// Per-PMU routing: the getters fed by that PMU's frames, and the frame it sent for the row
		/// being built. LastFrame is cleared after every row.
		/// </summary>
		private class SinglePmuState
		{
			public IMeasurement LastFrame { get; set; }
			public List<IGetterInfo> AbsGetters
			{
				get { return _absGetters; }
			}

			public List<IRelativeGetterInfo> RelGetters
			{
				get { return _relGetters; }
			}

			private readonly List<IGetterInfo> _absGetters = new List<IGetterInfo>();
			private readonly List<IRelativeGetterInfo> _relGetters = new List<IRelativeGetterInfo>();
		}

		/// <summary>
		/// One output row: a value slot per channel, in the order of ChannelDefinitions, stamped
		/// with the row's timestamp in ticks. A slot whose HasValue is false carries no value for
		/// that row.
		/// </summary>
		public class MultipleChannelMeasurements : ITimestamped
		{
			private readonly ValueDefinition[] _channelDefinitions;
			private readonly NullableDouble[] _values;

			public long Timestamp { get; set; }

			public ValueDefinition[] ChannelDefinitions
			{
				get { return _channelDefinitions; }
			}

			public NullableDouble[] Values
			{
				get { return _values; }
			}

			public MultipleChannelMeasurements(List<ValueDefinition> channels)
			{
				_channelDefinitions = channels.ToArray();
				_values = new NullableDouble[channels.Count];
			}

			/// <summary>
			/// Keeps the given array rather than copying it, so Clone shares the definitions with
			/// its source while copying the values.
			/// </summary>
			public MultipleChannelMeasurements(ValueDefinition[] channels)
			{
				_channelDefinitions = channels;
				_values = new NullableDouble[channels.Length];
			}

			/// <summary>
			/// Needed by any consumer that keeps rows, because the context yields the same instance
			/// for every row and resets its values before building the next one.
			/// </summary>
			public MultipleChannelMeasurements Clone()
			{
				var copy = new MultipleChannelMeasurements(ChannelDefinitions);
				Array.Copy(Values, copy.Values, Values.Length);
				copy.Timestamp = Timestamp;
				return copy;
			}
		}

		/// <summary>
		/// One channel's series of timestamped values, as built by FlattenResults; CustomProps
		/// starts empty.
		/// </summary>
		public class SingleChannelMeasurement
		{
			private readonly ValueDefinition _valueDef;
			private readonly IIndexable<TimestampedValue> _values;
			private readonly JsonParamsPropertyBag _customProps = new JsonParamsPropertyBag();

			public ValueDefinition ValueDefinition
			{
				get { return _valueDef; }
			}

			public JsonParamsPropertyBag CustomProps
			{
				get { return _customProps; }
			}

			public IIndexable<TimestampedValue> Values
			{
				get { return _values; }
			}

			public SingleChannelMeasurement(ValueDefinition valueDef, IIndexable<TimestampedValue> values)
			{
				_valueDef = valueDef;
				_values = values;
			}
		}

		/// <summary>
		/// Streaming form of a calculation. Process can be called on successive batches with
		/// finalize false, since the pending row and its timestamp carry over between calls, and
		/// GetFinalResults then emits the last pending row.
		/// </summary>
		public interface ICalculatorContext
		{
			IEnumerable<MultipleChannelMeasurements> Process(IEnumerable<IPmuMeasurement> meas, bool finalize);
			IEnumerable<MultipleChannelMeasurements> GetFinalResults();
		}

		/// <summary>
		/// State of one calculation, filled by CreateContext. resValues is the same array as
		/// results.Values, so every getter writes straight into the row that gets yielded.
		/// </summary>
		private class CalculatorContext : ICalculatorContext
		{
			internal List<int> pmus;
			internal int refPmuId;
			internal bool isPronyAnalysis;
			internal long timestampCorrection;
			internal Range<long> rangeToLoad;
			internal Range<long> requestedRange;
			internal MultipleChannelMeasurements results;
			internal NullableDouble[] resValues;
			internal Dictionary<int, SinglePmuState> statesByPmu;
			internal List<IComplexGetterInfo> complexGetters;
			internal SinglePmuState refPmuState;
			internal SinglePmuState[] allStates;
			internal IPmuMeasurement lastValidRefFrame;
			internal List<ValueDefinition> channelsToProcess;
			internal List<ValueDefinition> requestedChannels;
			internal TrendAnalysisOptions options;

			/// <summary>
			/// Timestamp of the row being accumulated; 0 means no row is pending.
			/// </summary>
			internal long previousTimestamp;

			/// <summary>
			/// Frames must arrive grouped by timestamp. All consecutive frames with one timestamp
			/// form one row, and a frame with a new timestamp closes the previous row. A timestamp
			/// that comes back after another one starts a second row with the same time.
			/// </summary>
			public IEnumerable<MultipleChannelMeasurements> Process(IEnumerable<IPmuMeasurement> meas, bool finalize)
			{
				foreach (var m in meas)
				{
					var t = m.Timestamp;
					if (t != previousTimestamp)
					{
						// Skipped for the very first frame, when nothing has been accumulated yet.
						if (previousTimestamp > 0)
						{
							results.Timestamp = previousTimestamp;
							// Complex getters run only here, after all frames of the timestamp.
							// They read values that the per-PMU getters have already written into
							// resValues.
							foreach (var getter in complexGetters)
							{
								var value = getter.GetValue(previousTimestamp, resValues);
								getter.SetValue(resValues, value.ValueOrNaN(), value.IsGpsValid);
							}

							if (!isPronyAnalysis)
							{
								// The same results object is yielded for every row, and its values
								// are cleared as soon as the consumer resumes this loop.
								yield return results;
							}
							else
							{
								// For Prony analysis the loaded range is wider than the requested
								// one, so rows outside the requested range are computed but not
								// emitted. CreateContext sets timestampCorrection to 0, which
								// makes the window exactly requestedRange.
								if (results.Timestamp >= requestedRange.Start + timestampCorrection &&
								    results.Timestamp <= requestedRange.End + timestampCorrection)
								{
									results.Timestamp -= timestampCorrection;
									yield return results;
								}
							}

							// Reset for the next row. A channel with no frame at the new timestamp
							// stays without value, and relative getters see no reference frame
							// until the reference PMU sends one.
							for (int i = 0; i < results.Values.Length; i++)
								resValues[i].HasValue = false;
							for (int i = 0; i < allStates.Length; i++)
								allStates[i].LastFrame = null;
						}

						previousTimestamp = t;
						// Only recorded when the reference PMU's frame is the first one of its
						// timestamp.
						if (refPmuState != null && m.PmuId == refPmuId)
							lastValidRefFrame = m;
					}
					int pmu = m.PmuId;
					// Dictionary indexer: a frame from a PMU for which CreateContext made no state
					// throws KeyNotFoundException.
					SinglePmuState state = statesByPmu[pmu];
					state.LastFrame = m;
					bool validGpsForAbsGetters = m.IsTimestampValid;

					List<IGetterInfo> absGetters = state.AbsGetters;
					for (int i = 0; i < absGetters.Count; i++)
					{
						IGetterInfo g = absGetters[i];
						var val = g.GetValue(m);
						g.SetValue(this.resValues, val, validGpsForAbsGetters);
					}

					List<IRelativeGetterInfo> relGetters = state.RelGetters;
					var refState = refPmuState?.LastFrame;
					// Relative values count as GPS-valid only when both this frame and the
					// reference frame are. If no reference frame has arrived yet for this
					// timestamp, only this frame's flag counts and the getter receives a null
					// reference frame.
					bool validGpsForRelativeGetters = validGpsForAbsGetters & (refState?.IsTimestampValid ?? true);
					for (int i = 0; i < relGetters.Count; i++)
					{
						IRelativeGetterInfo g = relGetters[i];
						var val = g.GetValue(m, refState);
						g.SetValue(this.resValues, val, validGpsForRelativeGetters);
					}
				}

				// With true, the last row, which no later timestamp closes, is emitted as well.
				if (finalize)
				{
					foreach (var mmc in GetFinalResults())
						yield return mmc;
				}
			}


			/// <summary>
			/// Emits the pending row, if any, the same way a timestamp change does in Process. It
			/// leaves the row's values and previousTimestamp as they are.
			/// </summary>
			public IEnumerable<MultipleChannelMeasurements> GetFinalResults()
			{
				if (previousTimestamp > 0)
				{
					results.Timestamp = previousTimestamp;
					foreach (var getter in complexGetters)
					{
						var value = getter.GetValue(previousTimestamp, resValues);
						getter.SetValue(resValues, value.ValueOrNaN(), value.IsGpsValid);
					}
					if (!isPronyAnalysis)
					{
						yield return results;
					}
					else
					{
						if (results.Timestamp >= requestedRange.Start + timestampCorrection &&
						    results.Timestamp <= requestedRange.End + timestampCorrection)
						{
							results.Timestamp -= timestampCorrection;
							yield return results;
						}
					}
				}
			}
		}

		/// <summary>
		/// Transposes rows into one series per channel, taking the channel definitions and count
		/// from the first row. Only values with HasValue are kept, so series can differ in length.
		/// Values are copied row by row, which suits the context's reused row object, and empty
		/// input gives an empty array.
		/// </summary>
		public static SingleChannelMeasurement[] FlattenResults(IEnumerable<MultipleChannelMeasurements> multipleChannelMeasurements)
		{
			SingleChannelMeasurement[] singleChannelMeasurements = null;
			BigList<TimestampedValue>[] valuesByChannel = null;
			foreach (var mmc in multipleChannelMeasurements)
			{
				if (singleChannelMeasurements == null)
				{
					singleChannelMeasurements = new SingleChannelMeasurement[mmc.Values.Length];
					valuesByChannel = new BigList<TimestampedValue>[mmc.Values.Length];
					for (int i = 0; i < mmc.Values.Length; i++)
					{
						var list = new BigList<TimestampedValue>();
						valuesByChannel[i] = list;
						singleChannelMeasurements[i] =
							new SingleChannelMeasurement(mmc.ChannelDefinitions[i], list);
					}
				}

				for (int i = 0; i < mmc.Values.Length; i++)
				{
					var v = mmc.Values[i];
					if (v.HasValue)
						valuesByChannel[i].Add(new TimestampedValue(mmc.Timestamp, v.Value));
				}
			}

			return singleChannelMeasurements ?? Array.Empty<SingleChannelMeasurement>();
		}

		/// <summary>
		/// Lazy: frames are read only while the result is enumerated, and NonNull drops null rows.
		/// </summary>
		public IEnumerable<MultipleChannelMeasurements> GetValues(MeasurementGetter measGetter, Range<long> timeRange,
			List<ValueDefinition> channelsToProcess, List<ValueDefinition> requestedChannels,
			TrendAnalysisOptions options)
		{
			var ctx = (CalculatorContext) CreateContext(timeRange, channelsToProcess, requestedChannels, options);
			return ProcessData(ctx, measGetter).NonNull();
		}

		private IEnumerable<MultipleChannelMeasurements> ProcessData(CalculatorContext state, MeasurementGetter measGetter)
		{
			// The profiled scope ends once the pipeline is built; frames read later, during
			// enumeration, fall outside it.
			using (_stepProfiler("Processing measurements"))
			{
				// Loads rangeToLoad, which is wider than the requested range for Prony analysis.
				var frames = PrefetchAndYield(measGetter(state.rangeToLoad, state.pmus));
				return state.Process(frames, true);
			}
		}

		/// <summary>
		/// Resolves each channel in channelsToProcess into a getter placed in its PMU's state,
		/// while requestedChannels fixes the output columns; a channel writes to the column where
		/// it appears in requestedChannels. The list is copied because power channels on
		/// 10000/10001 are rewritten below. Vector-math channels without a parent, however, get a
		/// parent assigned on the ValueDefinition object itself.
		/// </summary>
		public ICalculatorContext CreateContext(Range<long> timeRange,
			List<ValueDefinition> channelsToProcess, List<ValueDefinition> requestedChannels,
			TrendAnalysisOptions options)
		{
			channelsToProcess = channelsToProcess.ToList();

			var ctx = new CalculatorContext()
			{
				requestedRange = timeRange,
				channelsToProcess = channelsToProcess,
				requestedChannels = requestedChannels,
				pmus = channelsToProcess.Distinct(c => c.PmuId).Select(c => c.PmuId).ToList(),
				refPmuId = options.RefPmuId,
				options = options
			};

			// The reference PMU matters only when some channel has a parent on it. It is then
			// moved, or inserted if absent, to the front of pmus, because relative getters read
			// its frame for the current timestamp. With no channels, Any is false and pmus[0] is
			// never read.
			bool refChannelsRequired = ctx.refPmuId > 0 && channelsToProcess.Any(c => c.ParentValue != null && c.ParentValue.PmuId == ctx.refPmuId);
			if (refChannelsRequired && ctx.pmus[0] != options.RefPmuId)
			{
				ctx.pmus.Remove(options.RefPmuId);
				ctx.pmus.Insert(0, options.RefPmuId);
			}

			// Power channels on PMU ids 10000 or 10001 are combined from other PMUs, so their
			// component PMUs and channels are added first.
			if (options.TrendSettings.Pmu10000Istra && channelsToProcess.Any(d => (d.PmuId == 10000 || d.PmuId == 10001) && d.Quantity.IsQuantityPower()))
			{
				AddRequiredIstraChannels(channelsToProcess, ctx);
			}

			ctx.isPronyAnalysis = channelsToProcess.Any(c => c.Processing.IsProny());
			ctx.timestampCorrection = 0;
			ctx.rangeToLoad = timeRange;

			if (ctx.isPronyAnalysis)
			{
				// Despite its name this is a window length in ticks. Example: window 100 samples
				// at 50 fps gives 2 s, i.e. 20,000,000 ticks; multiplying before dividing keeps
				// windows shorter than one second.
				var fps = options.PronyOptions.WindowSize * TimeSpan.TicksPerSecond / options.PronyOptions.Fps;
				ctx.timestampCorrection = 0;
				// Recursive estimation loads five windows before the requested start, other types
				// two, and both load one window after the end. Example: a 2 s window with a
				// recursive type loads from start minus 10 s to end plus 2 s.
				if (options.PronyOptions.EstimationType.IsRecursive())
				{
					ctx.rangeToLoad = Range.Create(timeRange.Start - 5 * fps, timeRange.End + fps);
				}
				else
				{
					ctx.rangeToLoad = Range.Create(timeRange.Start - 2 * fps, timeRange.End + fps);
				}
			}

			// Output columns follow requestedChannels; helper channels missing from it still get
			// getters in the loop below.
			ctx.results = new MultipleChannelMeasurements(requestedChannels);
			ctx.resValues = ctx.results.Values;
			ctx.statesByPmu = new Dictionary<int, SinglePmuState>();
			var absGetters = new List<IGetterInfo>();
			var relGetters = new List<IRelativeGetterInfo>();
			ctx.complexGetters = new List<IComplexGetterInfo>();
			var gettersCache = new Dictionary<ValueDefinition, ISimpleValueGetter>();
			// Vector getters are shared by PMU, quantity, phase and vector type only. Definitions
			// that differ in property, processing or PerUnitVoltage therefore get whichever getter
			// was created first for that key.
			var vectGetterCache =
				new Dictionary<ValueDefinition, IVectorValueGetter>(
					new CompareByPmuQuantityPhaseVector());
			// Absolute getters by definition, so CreateIstraGetters can find the per-PMU
			// components. AddRequiredIstraChannels puts the combined channels last, so their
			// components are built before them.
			var absGettersByValdef = new Dictionary<ValueDefinition, IGetterInfo>();
			for (int i = 0; i < channelsToProcess.Count; i++)
			{
				ValueDefinition valueDef = channelsToProcess[i];
				var reqChannelIndex = requestedChannels.IndexOf(v => v.Equals(valueDef));
				// A channel with a parent starts out as relative; the rules below may change that.
				bool handleAsReferenced = valueDef.ParentValue != null;
				SinglePmuState state = ctx.statesByPmu.GetOrCreate(valueDef.PmuId);

				// Current angles measured against the local PMU, which forces relative handling
				// below.
				bool isCurrentRelativeToLocalPmu = valueDef.Quantity == QuantityType.Current &&
				                                   valueDef.Property == AnalysisProperty.Angle &&
				                                   options.CurrentAngleRef == CurrentAngleRef.Local;

				if (valueDef.Processing.IsVectorMath())
				{
					// Assigning a parent of quantity Nothing changes the definition object the
					// caller passed in.
					if (valueDef.ParentValue == null)
					{
						valueDef.ParentValue = new ValueDefinition(QuantityType.Nothing,
							AnalysisVectorType.Nothing, AnalysisProperty.Phasor, 0);
					}

					var parentVdf = valueDef.ParentValue;
					// With a reference PMU set, the second operand is read from that PMU instead
					// of the channel's own.
					if (ctx.refPmuId != valueDef.PmuId && ctx.refPmuId != 0)
						parentVdf = parentVdf.ChangePmuId(ctx.refPmuId);

					IVectorValueGetter parentGetter = GetOrCreateVectGetter(vectGetterCache, parentVdf);
					IVectorValueGetter getter = GetOrCreateVectGetter(vectGetterCache, valueDef);
					IRelativeGetterInfo g = CreateVectorGetterInfo(getter, parentGetter, reqChannelIndex, valueDef);
					if (valueDef.Property == AnalysisProperty.Angle)
					{
						// For current angles, a voltage counterpart is built from the same cache:
						// the same definition with quantity Voltage and processing Mean. It is
						// paired with the current getter in DiffOfRelativeGetters.
						if (valueDef.Quantity == QuantityType.Current)
						{
							var vvdef = valueDef.Clone();
							vvdef.Quantity = QuantityType.Voltage;
							vvdef.ParentValue.Quantity = QuantityType.Voltage;
							vvdef.Processing = AnalysisProcessing.Mean;

							IVectorValueGetter vgetter = GetOrCreateVectGetter(vectGetterCache, vvdef);
							IVectorValueGetter vparentGetter =
								GetOrCreateVectGetter(vectGetterCache, vvdef.ParentValue);
							IRelativeGetterInfo vg = CreateVectorGetterInfo(vgetter, vparentGetter, reqChannelIndex, vvdef);
							g = new DiffOfRelativeGetters(g, vg, reqChannelIndex);
						}
						else
						{
							// Other angles get a voltage angle reference from
							// GetVoltageRefForCurrent.
							var refGetter = GetVoltageRefForCurrent(options, ctx.refPmuId, valueDef,
								options.CurrentAngleRef == CurrentAngleRef.Local);
							g = new RelativeAngleGetter(g, refGetter, reqChannelIndex);
						}
					}

					state.RelGetters.Add(g);
					relGetters.Add(g);
				}
				else
				{
					// Without a reference PMU, a parent is ignored for every processing except
					// inertia, Prony and FilterAngronEstim, and the channel is handled as
					// absolute.
					if (options.RefPmuId == 0 && !valueDef.Processing.IsInertia() &&
					    !valueDef.Processing.IsProny() && valueDef.Processing != AnalysisProcessing.FilterAngronEstim)
					{
						handleAsReferenced = false;
					}

					if (isCurrentRelativeToLocalPmu)
					{
						handleAsReferenced = true;
					}

					// Combined power channels get no per-frame getter. CreateIstraGetters may add
					// a complex getter that fills their column when each row is closed.
					if (options.TrendSettings.Pmu10000Istra && valueDef.Quantity.IsQuantityPower() && (valueDef.PmuId == 10000 || valueDef.PmuId == 10001))
					{
						CreateIstraGetters(ctx, absGettersByValdef, valueDef, reqChannelIndex);
						continue;
					}
					
					if (handleAsReferenced)
					{
						ISimpleValueGetter refGetter;
						// The parent is used directly when it is on the same PMU or on the
						// reference PMU; otherwise the reference is a voltage angle from
						// GetVoltageRefForCurrent.
						if (valueDef.ParentValue != null && (valueDef.ParentValue.PmuId == valueDef.PmuId ||
						    (ctx.refPmuId != 0 && valueDef.ParentValue.PmuId == ctx.refPmuId)))
						{
							refGetter = GetOrCreateValGetter(gettersCache, valueDef.ParentValue);
						}
						else
						{
							refGetter = GetVoltageRefForCurrent(options, ctx.refPmuId,valueDef, isCurrentRelativeToLocalPmu);
						}
						
						IRelativeGetterInfo g;
						// Prony-type channels go through a mode estimator shared by parent, and
						// the reference getter is handed to PronyGetter.
						if (valueDef.Processing.IsProny() || valueDef.Processing == AnalysisProcessing.FilterAngronEstim)
						{
							g = CreatePronyGetter(options, gettersCache, valueDef, reqChannelIndex,
								refGetter);
						}
						else
						{
							ISimpleValueGetter getter = GetOrCreateValGetter(gettersCache, valueDef);
							g = CreateRelativeGetterInfo(timeRange, getter, refGetter, reqChannelIndex, options, valueDef);
						}

						state.RelGetters.Add(g);
						relGetters.Add(g);
					}
					else if (valueDef.Quantity.IsLoopImpedance())
					{
						IGetterInfo g = CreateLoopImpedanceGetter(vectGetterCache, gettersCache, valueDef, reqChannelIndex);
						state.AbsGetters.Add(g);
						absGetters.Add(g);
						absGettersByValdef[valueDef] = g;
					}
					else
					{

						IGetterInfo g;
						ISimpleValueGetter getter = GetOrCreateValGetter(gettersCache, valueDef);
						// For an absolute Prony channel, the channel's own value getter fills
						// PronyGetter's reference slot.
						if (valueDef.Processing.IsProny() || valueDef.Processing == AnalysisProcessing.FilterAngronEstim)
						{
							g = CreatePronyGetter(options, gettersCache, valueDef, reqChannelIndex, getter);
						}
						else
						{
							g = CreateAbsoluteGetterInfo(timeRange, getter, reqChannelIndex, options, valueDef);
						}

						state.AbsGetters.Add(g);
						absGetters.Add(g);
						absGettersByValdef[valueDef] = g;
					}
				}

			}

			// Created even when the reference PMU has no channels of its own, so its frames find a
			// state in Process and its last frame reaches relative getters.
			ctx.refPmuState = refChannelsRequired ? ctx.statesByPmu.GetOrCreate(ctx.refPmuId) : null;
			// Snapshot of every state, which Process uses to clear last frames after each row.
			ctx.allStates = ctx.statesByPmu.Values.ToArray();
			ctx.lastValidRefFrame = null;
			// Every column starts without value.
			for (int i = 0; i < ctx.results.Values.Length; i++)
				ctx.resValues[i].HasValue = false;
			return ctx;
		}

		/// <summary>
		/// Builds a loop impedance getter from phasors on the channel's PMU: phase voltage, phase
		/// current and the Zero vector type current. ImpedanceRPE uses PELoopImpedanceGetter. Other
		/// loop quantities pair the phase with the next one cyclically, for example phase 3 with
		/// phase 1 and phase 1 with phase 2.
		/// </summary>
		private IGetterInfo CreateLoopImpedanceGetter(Dictionary<ValueDefinition, IVectorValueGetter> vectGetterCache, Dictionary<ValueDefinition, ISimpleValueGetter> gettersCache,  ValueDefinition valueDef, int targetidx)
		{
			var sett = _distanceSettingsProvider(valueDef);
			var vPh = GetOrCreateVectGetter(vectGetterCache, new ValueDefinition(QuantityType.Voltage, AnalysisVectorType.Phase, AnalysisProperty.Phasor, valueDef.PhaseNumber)
			{
				PmuId = valueDef.PmuId, 
				PerUnitVoltage = false
			});
			var iPh = GetOrCreateVectGetter(vectGetterCache, new ValueDefinition(QuantityType.Current, AnalysisVectorType.Phase, AnalysisProperty.Phasor, valueDef.PhaseNumber)
			{
				PmuId = valueDef.PmuId
			});
			var iN = GetOrCreateVectGetter(vectGetterCache, new ValueDefinition(QuantityType.Current, AnalysisVectorType.Zero, AnalysisProperty.Phasor, 0)
			{
				PmuId = valueDef.PmuId,
				PerUnitVoltage = false,
			});
			if (valueDef.Quantity == QuantityType.ImpedanceRPE)
			{
				return new PELoopImpedanceGetter(sett, valueDef, vPh, iPh, iN, targetidx);
			}
			else
			{
				var phN = valueDef.PhaseNumber + 1;
				if (phN > 3)
					phN = 1;
				var vPhN = GetOrCreateVectGetter(vectGetterCache, new ValueDefinition(QuantityType.Voltage, AnalysisVectorType.Phase, AnalysisProperty.Phasor, phN)
				{
					PmuId = valueDef.PmuId,
					PerUnitVoltage = false,
				});
				var iPhN = GetOrCreateVectGetter(vectGetterCache, new ValueDefinition(QuantityType.Current, AnalysisVectorType.Phase, AnalysisProperty.Phasor, phN)
				{
					PmuId = valueDef.PmuId,
					PerUnitVoltage = false,
				});
				return new PPLoopImpedanceGetter(sett, valueDef, vPh, vPhN, iPh, iPhN, targetidx);
			}
		}
		
		

		/// <summary>
		/// Channels with the same parent, estimation algorithm, PMU, fps and decimation share one
		/// ModeEstimationQueue, which stays in _modeEstimatorByParent beyond this context. Unless
		/// IgnoreVoltageLevel is set, power, voltage and impedance parents also get a per-unit
		/// voltage magnitude getter for PronyGetter.
		/// </summary>
		private PronyGetter CreatePronyGetter(TrendAnalysisOptions options,
			Dictionary<ValueDefinition, ISimpleValueGetter> gettersCache, ValueDefinition valueDef, int reqChannelIndex, ISimpleValueGetter refGetter)
		{
			// A channel without a parent is its own parent for estimation.
			var parentValue = valueDef.ParentValue ?? valueDef;
			var sett = GetEstSettings(parentValue, options);
			var key = Tuple.Create(parentValue, sett.EstAlgorithm, parentValue.PmuId,
				options.PronyOptions.Fps, options.PronyOptions.Decimation);
			var modeEstimator = _modeEstimatorByParent.GetOrCreate(key,
				() => new ModeEstimationQueue(parentValue, sett, options, _stepProfiler, _modeCache));
			ISimpleValueGetter voltageVdf = null;
			if (
				!options.PronyOptions
					.IgnoreVoltageLevel) // izmantojot referenti, spriegumu/admitances likme tiek skalēts atbilstoši sprieguma parentvalue.
			{
				if (parentValue.Quantity.IsQuantityPower() || parentValue.Quantity == QuantityType.Voltage ||
				    parentValue.Quantity == QuantityType.Impedance)
				{
					var valdef = GetParentVoltageDef(parentValue);
					voltageVdf = GetOrCreateValGetter(gettersCache, valdef);
				}
			}

			return new PronyGetter(modeEstimator, refGetter, voltageVdf, valueDef, reqChannelIndex);
		}

		/// <summary>
		/// Per-unit voltage magnitude on the same PMU. It uses the Positive vector type for
		/// impedance and for Zero or symmetry vector types, otherwise the phase voltage with the
		/// same phase number.
		/// </summary>
		private ValueDefinition GetParentVoltageDef(ValueDefinition valueDef)
		{
			ValueDefinition valdef;
			if (valueDef.Quantity == QuantityType.Impedance ||
			    valueDef.VectorType == AnalysisVectorType.Zero ||
			    valueDef.VectorType.IsSymmetry())
			{
				valdef = new ValueDefinition(QuantityType.Voltage,
					AnalysisVectorType.Positive, AnalysisProperty.Magnitude,
					0) {PmuId = valueDef.PmuId, PerUnitVoltage = true};
			}
			else
			{
				valdef = new ValueDefinition(QuantityType.Voltage,
					AnalysisVectorType.Phase, AnalysisProperty.Magnitude,
					valueDef.PhaseNumber) {PmuId = valueDef.PmuId, PerUnitVoltage = true};
			}
			return valdef;
		}

		/// <summary>
		/// Adds the component PMUs to pmus and moves 10000/10001 to its end. It then removes every
		/// channel on those two ids and copies each power channel onto every component PMU that
		/// lacks an equal channel. The power channels are appended last and non-power channels on
		/// these ids are dropped. Example: P on 10000 alone gives P on 202, 203, 204, 205, then P
		/// on 10000.
		/// </summary>
		private static void AddRequiredIstraChannels(List<ValueDefinition> channelsToProcess, CalculatorContext st)
		{
			bool check10000 = channelsToProcess.Any(d => d.PmuId == 10000);
			bool check10001 = channelsToProcess.Any(d => d.PmuId == 10001);
			if (check10000)
			{
				foreach (var ipmu in Istra10000PmusAll)
				{
					if (!st.pmus.Contains(ipmu))
					{
						st.pmus.Add(ipmu);
					}
				}
			}
			if (check10001)
			{
				foreach (var ipmu in Istra10001PmusAll)
				{
					if (!st.pmus.Contains(ipmu))
					{
						st.pmus.Add(ipmu);
					}
				}
			}
			// Remove then Add moves the id to the end, or adds it if it was absent.
			if (check10000)
			{
				st.pmus.Remove(10000);
				st.pmus.Add(10000);
			}
			if (check10001)
			{
				st.pmus.Remove(10001);
				st.pmus.Add(10001);
			}
			var powerChannels = channelsToProcess.Where(d => (d.PmuId == 10000 || d.PmuId == 10001) && d.Quantity.IsQuantityPower()).ToList();
			channelsToProcess.RemoveAll(d => d.PmuId == 10000 || d.PmuId == 10001);
			
			// Copies are made for every list whose flag is set, whichever of the two ids the power
			// channel is on.
			foreach (var dif in powerChannels)
			{
				if (check10000)
				{ 
					foreach (var ipmu in Istra10000PmusAll)
					{
						if (!channelsToProcess.Any(c => c.PmuId == ipmu && c.Equals(dif, false)))
						{
							var vdf = dif.ChangePmuId(ipmu);
							channelsToProcess.Add(vdf);
						}
					}
				}

				if (check10001)
				{
					foreach (var ipmu in Istra10001PmusAll)
					{
						if (!channelsToProcess.Any(c => c.PmuId == ipmu && c.Equals(dif, false)))
						{
							var vdf = dif.ChangePmuId(ipmu);
							channelsToProcess.Add(vdf);
						}
					}

				}
			}

			channelsToProcess.AddRange(powerChannels);
		}

		/// <summary>
		/// Adds a complex getter only when every component is found among the absolute getters:
		/// three added and one subtracted for 10000, four and one for 10001. A component built as
		/// relative or Prony is not found, and then the combined column gets no getter and stays
		/// without value.
		/// </summary>
		private static void CreateIstraGetters(CalculatorContext ctx, Dictionary<ValueDefinition, IGetterInfo> absGettersByValdef, ValueDefinition valueDef, int reqChannelIndex)
		{
			if (valueDef.PmuId == 10000)
			{
				var plus = Istra10000PmusToAdd.Select(ipmu => absGettersByValdef.FirstOrDefault(g => g.Key.PmuId == ipmu && g.Key.Equals(valueDef, false))).Select(kvp => kvp.Value).NonNull().ToList();
				var minus = Istra10000PmusToSubtract.Select(ipmu => absGettersByValdef.FirstOrDefault(g => g.Key.PmuId == ipmu && g.Key.Equals(valueDef, false))).Select(kvp => kvp.Value).NonNull().ToList();
				if (plus.Count == 3 && minus.Count == 1)
				{
					var totalPowerGetter =
						new TotalPowerGetter(valueDef, plus, minus, reqChannelIndex);
					ctx.complexGetters.Add(totalPowerGetter);
				}
			}

			if (valueDef.PmuId == 10001)
			{
				var plus = Istra10001PmusToAdd.Select(ipmu => absGettersByValdef.FirstOrDefault(g => g.Key.PmuId == ipmu && g.Key.Equals(valueDef, false))).Select(kvp => kvp.Value).NonNull().ToList();
				var minus = Istra10001PmusToSubtract.Select(ipmu => absGettersByValdef.FirstOrDefault(g => g.Key.PmuId == ipmu && g.Key.Equals(valueDef, false))).Select(kvp => kvp.Value).NonNull().ToList();
				if (plus.Count == 4 && minus.Count == 1)
				{
					var totalPowerGetter =
						new TotalPowerGetter(valueDef, plus, minus, reqChannelIndex);
					ctx.complexGetters.Add(totalPowerGetter);
				}
			}
		}

		/// <summary>
		/// Builds a voltage angle reference that is neither cached nor wrapped in
		/// KeepLastValueGetter. A configured RefVector fixes vector type and phase (0 when RefPhase
		/// is null); otherwise the channel's own phase and vector type are used. The PMU is the
		/// channel's own when no reference PMU is set or the current angle is local, else the
		/// reference PMU.
		/// </summary>
		private ISimpleValueGetter GetVoltageRefForCurrent(TrendAnalysisOptions options, int refPmuId, ValueDefinition valueDef, bool currentChannelRelativeToLocalPmu)
		{
			if (options.RefVector != AnalysisVectorType.Nothing)
			{
				if (refPmuId == 0 || currentChannelRelativeToLocalPmu)
				{
					return CreateRefValueGetter(valueDef.PmuId, options.RefPhase ?? 0, options.RefVector);
				}

				return CreateRefValueGetter(refPmuId, options.RefPhase ?? 0, options.RefVector);
			}

			if (refPmuId == 0 || currentChannelRelativeToLocalPmu)
			{
				return CreateRefValueGetter(valueDef.PmuId, valueDef.PhaseNumber, valueDef.VectorType);
			}

			return CreateRefValueGetter(refPmuId, valueDef.PhaseNumber, valueDef.VectorType);
		}

		/// <summary>
		/// One getter per definition within a context, wrapped by KeepLastValueGetter, so channels
		/// with equal definitions share one getter instance.
		/// </summary>
		private ISimpleValueGetter GetOrCreateValGetter(Dictionary<ValueDefinition, ISimpleValueGetter> cache,
			ValueDefinition valueDef)
		{
			return cache.GetOrCreate(valueDef,
				() => KeepLastValueGetter.Create(_valueGetterProvider(valueDef)));
		}

		private IVectorValueGetter GetOrCreateVectGetter(Dictionary<ValueDefinition, IVectorValueGetter> cache,
			ValueDefinition valueDef)
		{
			return cache.GetOrCreate(valueDef,
				() => KeepLastVectorGetter.Create(_vectorGetterProvider(valueDef)));
		}

		/// <summary>
		/// A non-null provider result wins; otherwise the settings are generated from PronyOptions.
		/// </summary>
		private EstimationSettings GetEstSettings(ValueDefinition valuedef, TrendAnalysisOptions options)
		{
			return _estimationSettingsProvider?.Invoke(valuedef) ??
				EstimationSettingsGenerator.Create(options.PronyOptions.EstimationType, options.PronyOptions.Order,
					options.PronyOptions.WindowSize, options.PronyOptions.UseUnfiltered, valuedef, null, null);
		}

		/// <summary>
		/// Absolute chain: a BaseGetter writing to the channel's column, then processing wrappers.
		/// Roof differences once and FreqRolof twice, while RofFilter differences twice and then
		/// passes through BesselFilter. Angles are unwrapped before these differences so wraps of
		/// the angle range do not appear as jumps.
		/// </summary>
		private IGetterInfo CreateAbsoluteGetterInfo(Range<long> timeRange, ISimpleValueGetter getter,
			int reqChannelIndex, TrendAnalysisOptions options, ValueDefinition valueDef)
		{
			IGetterInfo g = new BaseGetter(getter, reqChannelIndex);
			if (valueDef.Property == AnalysisProperty.Angle)
			{
				if (valueDef.Processing == AnalysisProcessing.FreqRolof || valueDef.Processing == AnalysisProcessing.RofFilter || valueDef.Processing == AnalysisProcessing.Roof)
				{
					g = new NormalizedAngleGetter(g, AngleAdjustment.Unwrap);
				}
			}

			switch (valueDef.Processing)
			{
				case AnalysisProcessing.Roof:
					g = new DiffGetter(g);
					break;
				case AnalysisProcessing.FreqRolof:
					g = new DiffGetter(new DiffGetter(g));
					break;
				case AnalysisProcessing.RofFilter:
					g = new BesselFilter(new DiffGetter(new DiffGetter(g)), 0d);
					break;
				case AnalysisProcessing.ZeroOffset:
					g = new ZeroOffsetGetter(g);
					break;
			}

			return g;
		}

		/// <summary>
		/// Any processing other than Add, DifferenceOf and Mean throws NotImplementedException.
		/// </summary>
		private IRelativeGetterInfo CreateVectorGetterInfo(IVectorValueGetter a, IVectorValueGetter b,
			int reqChannelIndex, ValueDefinition valdef)
		{
			switch (valdef.Processing)
			{
				case AnalysisProcessing.Add:
					return new VectorSumGetter(a, b, reqChannelIndex, valdef);
				case AnalysisProcessing.DifferenceOf:
					return new VectorSubtractGetter(a, b, reqChannelIndex, valdef);
				case AnalysisProcessing.Mean:
					return new VectorMeanGetter(a, b, reqChannelIndex, valdef);
				default:
					throw new NotImplementedException("Unknown vector processing: " + valdef.Processing);
			}
		}


		/// <summary>
		/// Inertia returns early with its own getter and no wrappers, and reads
		/// ParentValue.Processing, so it needs a parent. Otherwise ScalarAdd gives ScalarSumGetter,
		/// and SinglePmuRelativeGetter is used with no reference PMU and a parent that is absent or
		/// on the same PMU, or for any current channel under a local angle reference. All remaining
		/// cases use SimpleRelativeGetter.
		/// </summary>
		private IRelativeGetterInfo CreateRelativeGetterInfo(Range<long> timeRange, ISimpleValueGetter getter,
			ISimpleValueGetter refGetter, int reqChannelIndex, TrendAnalysisOptions options, ValueDefinition valueDef)
		{
			IRelativeGetterInfo g;
			if (valueDef.Processing.IsInertia())
			{
				bool isFiltered = valueDef.ParentValue.Processing == AnalysisProcessing.RofFilter;
				var refPmuDiffersFromParentPmu = options.RefPmuId != 0 && options.RefPmuId != valueDef.PmuId;
				return new InertiaRelativeGetterInfo(getter, refGetter, reqChannelIndex, refPmuDiffersFromParentPmu, isFiltered);
			}
			
			bool isCurrentRelativeToRemotePmu = valueDef.Quantity == QuantityType.Current &&
			                                    options.CurrentAngleRef == CurrentAngleRef.Local;

			if (valueDef.Processing == AnalysisProcessing.ScalarAdd)
			{
				g = new ScalarSumGetter(getter, refGetter, reqChannelIndex);
			}
			else if(options.RefPmuId == 0 && (valueDef.ParentValue == null || valueDef.ParentValue.PmuId == valueDef.PmuId)
			       || isCurrentRelativeToRemotePmu)
			{
				g = new SinglePmuRelativeGetter(getter, refGetter, reqChannelIndex);
			}
			else
			{
				g = new SimpleRelativeGetter(getter, refGetter, reqChannelIndex);
			}

			// Angles are unwrapped for the difference-based processings and normalized for all
			// others.
			if (valueDef.Property == AnalysisProperty.Angle)
			{
				if (valueDef.Processing == AnalysisProcessing.FreqRolof || valueDef.Processing == AnalysisProcessing.RofFilter || valueDef.Processing == AnalysisProcessing.Roof)
				{
					g = new RelativeNormalizedAngleGetter(g, AngleAdjustment.Unwrap);
				}
				else
				{
					g = new RelativeNormalizedAngleGetter(g, AngleAdjustment.Normalize);
				}
			}

			// Same difference and filter wrappers as the absolute chain.
			switch (valueDef.Processing)
			{
				case AnalysisProcessing.Roof:
					g = new DiffRelativeGetter(g);
					break;
				case AnalysisProcessing.FreqRolof:
					g = new DiffRelativeGetter(new DiffRelativeGetter(g));
					break;
				case AnalysisProcessing.RofFilter:
					g = new BesselRelativeFilter(new DiffRelativeGetter(new DiffRelativeGetter(g)), 0d);
					break;
				case AnalysisProcessing.ZeroOffset:
					g = new ZeroOffsetRelativeGetter(g);
					break;
			}

			return g;
		}

		/// <summary>
		/// Voltage angle with no processing on the given PMU, phase and vector type, taken straight
		/// from the provider.
		/// </summary>
		private ISimpleValueGetter CreateRefValueGetter(int pmuId, int phase, AnalysisVectorType vectorType)
		{
			var vdf = new ValueDefinition
			{
				PmuId = pmuId,
				Quantity = QuantityType.Voltage,
				Property = AnalysisProperty.Angle,
				PhaseNumber = phase, VectorType = vectorType,
				Processing = AnalysisProcessing.None
			};
			return _valueGetterProvider(vdf);
		}


		/// <summary>
		/// Reads the source ahead of the consumer. Queued frames are released while the newest
		/// frame's whole second is at least two seconds past that of the last frame released.
		/// Example: after releasing 10.3 s, frames up to 11.9 s wait, and a frame at 12.0 s
		/// releases the queue up to the first frame of second 11. Because the mark starts at -1,
		/// the first frame passes at once when its timestamp is two seconds or more.
		/// </summary>
		private IEnumerable<IPmuMeasurement> PrefetchAndYield(IEnumerable<IPmuMeasurement> measurements)
		{
			_measurementQueue.Clear();
			long firstTimestamp = -1;
			foreach (var currentMeasurement in measurements)
			{
				_measurementQueue.Enqueue(currentMeasurement);
				long roundTimestamp = (currentMeasurement.Timestamp / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond;
				while (roundTimestamp >= firstTimestamp + 2 * TimeSpan.TicksPerSecond)
				{
					var outputMeasurement = _measurementQueue.Dequeue();
					yield return outputMeasurement;
					firstTimestamp = (outputMeasurement.Timestamp / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond;
				}
			}

			// Whatever is still queued when the source ends is released in order.
			while (_measurementQueue.Count > 0)
			{
				yield return _measurementQueue.Dequeue();
			}
		}

		/// <summary>
		/// Key equality for the vector getter cache: PMU, quantity, phase number and vector type,
		/// with a hash built from the same four fields.
		/// </summary>
		private class CompareByPmuQuantityPhaseVector : IEqualityComparer<ValueDefinition>
		{
			public bool Equals(ValueDefinition x, ValueDefinition y)
			{
				return x.PmuId == y.PmuId && x.Quantity == y.Quantity && x.PhaseNumber == y.PhaseNumber && x.VectorType == y.VectorType;
			}

			public int GetHashCode(ValueDefinition obj)
			{
				return (((obj.PmuId * 17 + (int)obj.Quantity) * 17 + obj.PhaseNumber) * 17 + (int)obj.VectorType);
			}
		}
	}
}
