/*
 * Feeds timestamped samples of one PMU quantity into a sliding window, runs a mode estimator on it
 * and keeps the latest mode list for later reads. EnqueueIfNeeded aligns input to the FPS grid,
 * fills gaps that pass a length test by linear interpolation and clears the queues on the others.
 * EnqueueAndProcessIfPossible stores raw and preprocessed samples and, once the window is full,
 * can call RunProny every _overlap samples. RunProny consults an optional cache, then passes the
 * modes through two ModeTracker stages. GetPronyValue reads one property of one stored mode, and
 * DcAndStepBlocker is one of the preprocessors the queue can pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Core.Entities;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Analysis.Prony;
using Obtarel.Pmu.Entities;
using DoubleExt = Obtarel.Extensions.DoubleExt;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	public class ModeEstimationQueue
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ModeEstimationQueue));
		private static readonly PronyMode _dummyMode = new PronyMode(Double.NaN, Double.NaN, Double.NaN, Double.NaN);
		private readonly Action<string> _infoAction;
		private readonly int _fps;
		private readonly ValueDefinition _valueDef;
		private readonly long _quantity;
		private readonly int _pmuId;
		private readonly int _windowSize;
		/// <summary>
		/// Last voltage passed to EnqueueIfNeeded, used to spot a jump larger than 0.2 between
		/// consecutive calls.
		/// </summary>
		private double? _previousVoltage;
		/// <summary>
		/// Describe the last sample that actually entered the queues, real or interpolated; gaps
		/// and interpolation slopes are measured from it.
		/// </summary>
		private long? _lastProcessedTimestamp;
		private double _lastProcessedSample;
		/// <summary>
		/// Latest accepted input, including off-grid samples that were not queued; a new timestamp
		/// equal to this one is dropped as a duplicate.
		/// </summary>
		private long? _lastValidTimestamp;
		private double _lastValidSample;
		/// <summary>
		/// Before this time, recursive algorithms report NaN; null means unset, either since start
		/// or since the last long gap.
		/// </summary>
		private long? _firstTimestampToReport;
		private long _samplingPeriod;
		ModeTracker _modeTracker;
		ModeTracker _modeTracker2;
		/// <summary>
		/// Latest mode list from RunProny; null until the first run and after any NaN sample or
		/// gap, which makes GetPronyValue return NaN.
		/// </summary>
		private List<PronyMode> _estimationResults;
		private EstimationSettings _estSettings;
		private long _estSettingsId;
		private readonly string _profilerInfo;
		private readonly double _valueThreshold;
		private readonly Func<double, double> _preprocessor;
		/// <summary>
		/// Raw samples; _queueNormalized holds the same samples after _preprocessor, and both are
		/// enqueued and dequeued together so their indexes match.
		/// </summary>
		private readonly IndexableQueue<double> _queue;
		private readonly IndexableQueue<double> _queueNormalized;
		/// <summary>
		/// Counts samples toward the next estimator run: it climbs to _windowSize once, then drops
		/// by _overlap after each run.
		/// </summary>
		private int _queueWindow;
		private int _overlap;
		private readonly double[] _tempArray;
		private readonly double[] _tempX;
		private readonly Func<string,IDisposable> _profilerFn;
		private readonly bool _disableModeTracking;
		private readonly IModeCache _resultsCache;
		private readonly ModeEstimator _estimator;

		public ModeEstimationQueue(ValueDefinition valDef, EstimationSettings settings, TrendAnalysisOptions options, Func<string, IDisposable> profilerFn, IModeCache cache)
		{
			// VectFitting uses the configured order as its window length; every other algorithm
			// uses the configured window size.
			_windowSize = settings.EstAlgorithm == EstimationAlgorithm.VectFitting ? options.PronyOptions.Order : options.PronyOptions.WindowSize;
			_fps = options.PronyOptions.Fps;
			_valueDef = valDef;
			var aggrDef = AggregateQuantity.FromValueDefinition(valDef);
			_quantity = aggrDef.ToCode();
			_pmuId = valDef.PmuId;

			_estSettings = settings.ShallowCopy();

			// Integer ticks per sample: at 50 fps this is 10,000,000 / 50 = 200,000 ticks.
			_samplingPeriod = TimeSpan.TicksPerSecond / _fps;

			// Without OverlapFrames the overlap is 1, so once the window is full the estimator
			// gets a chance after every new sample.
			_overlap = options.PronyOptions.OverlapFrames ?? 1;
			_overlap = _overlap.LimitTo(1, _windowSize / 2);

			_disableModeTracking = options.PronyOptions.DoNotGroupModesByFrequency;

			// Two trackers run in series. Both get the window size and EstOrder / 2 + 2 (an order
			// of 20 gives 12); the second gets 5-step active and inactive thresholds and a
			// one-entry mode queue.
			if (!_disableModeTracking)
			{
				var trackerOptions = new ModeTrackerOptions {
					CyclesToHide = 1,
					Thresholds = new ProbabilityThresholds(_fps)
				};

				if (options.PronyOptions.TrackerInactiveStepsThreshold != null) {
					trackerOptions.InactiveStepsThreshold = options.PronyOptions.TrackerInactiveStepsThreshold.Value;
				}

				_modeTracker = new ModeTracker(_windowSize, _estSettings.EstOrder / 2 + 2, trackerOptions );
				trackerOptions = new ModeTrackerOptions {
					CyclesToHide = 1,
					ActiveStepsThreshold = 5,
					InactiveStepsThreshold = 5,
					ModeQueueLength = 1,
					// boosting fading rate to detect actual changes in mode
					Thresholds = new ProbabilityThresholds(_fps, 0.075, 10, 3, 0.25, 0.2)
				};
				_modeTracker2 = new ModeTracker(_windowSize, _estSettings.EstOrder / 2 + 2, trackerOptions );
			}

			_queue = new IndexableQueue<double>(_windowSize);
			_queueNormalized = new IndexableQueue<double>(_windowSize);

			_tempArray = new double[_windowSize];

			// Unfiltered mode only removes the nominal level: with a nominal of 1, a sample of
			// 1.02 becomes 0.02, while anything at or below half the nominal, such as 0.3, becomes
			// 0.
			if (_estSettings.UseUnfilteredSignal)
			{
				if (valDef.Quantity == QuantityType.Voltage)
				{
					// Per-unit voltages use 1 as the nominal value; otherwise the configured
					// NominalValue is used.
					var nominal = valDef.PerUnitVoltage ? 1 : _estSettings.NominalValue;
					var halfNominal = nominal / 2.0;
					_preprocessor = s => s > halfNominal ? s - nominal : 0;
				}
				else if (valDef.Quantity == QuantityType.Current)
				{
					var nominal = _estSettings.NominalValue;
					var halfNominal = nominal / 2.0;
					_preprocessor = s => s > halfNominal ? s - nominal : 0;
				}
				else
				{
					_preprocessor = s => s;
				}
			}
			else
			{
				// Filtered mode blocks DC and ignores steps. The 0.15 voltage threshold is per
				// unit, so a nominal of 400 turns it into 60; current keeps 0.15 unscaled.
				if (valDef.Quantity == QuantityType.Voltage)
				{
					var stepDetectionThreshold = 0.15;
					if (!valDef.PerUnitVoltage)
					{
						stepDetectionThreshold *= _estSettings.NominalValue;
					}
					_preprocessor = new DcAndStepBlocker(0.99, 0.9, stepDetectionThreshold, 1.04).Process;
				}
				else if (valDef.Quantity == QuantityType.Current)
				{
					var stepDetectionThreshold = 0.15;
					_preprocessor = new DcAndStepBlocker(0.99, 0.9, stepDetectionThreshold, 1.04).Process;
				}
				else
				{
					_preprocessor = new DcBlocker(0.99).Process;
				}
			}

			_profilerFn = profilerFn;

			_tempX = new double[_windowSize];
			for (int i = 0; i < _windowSize; i++)
			{
				_tempX[i] = i / (double)_windowSize;
			}

			// Caching applies only to non-recursive algorithms other than Music. The settings
			// receive an Id from the cache, and RunProny builds its cache keys from that Id.
			if (options.PronyOptions.CacheResults && !_estSettings.EstAlgorithm.IsRecursive() && _estSettings.EstAlgorithm != EstimationAlgorithm.Music)
			{
				_resultsCache = cache;
				// ensure settings exist in db
				_estSettingsId = _estSettings.Id = _resultsCache.GetOrCreateId(_estSettings);
			}

			_valueThreshold = _estSettings.MinAmplitude / 10;
			_estimator = new ModeEstimator(_estSettings, _fps, _valueThreshold);

			// Labels the estimator timing section in GetModes and the startup log line.
			_profilerInfo = string.Format("EST_{0}_Win{1}_Order{2}", _estSettings.EstAlgorithm, _estSettings.EstWindow, _estSettings.EstOrder);

			Log.Info($"[Pmu{_pmuId:000}] ModeEstimationQueue initialized for {_profilerInfo}, fps = {_fps}, overlap = {_overlap}");
		}

		/// <summary>
		/// Called once per incoming frame: sample is the value under analysis, and voltageValue is
		/// used only for jump detection.
		/// </summary>
		internal void EnqueueIfNeeded(long timestamp, double sample, double voltageValue)
		{
			// Postpones reporting after a voltage jump: with a window of 100 at 50 fps, reporting
			// starts 1.1 * 2 s = 2.2 s after this frame.
			if (_previousVoltage != null && !DoubleExt.IsNaN(voltageValue) && Math.Abs(_previousVoltage.Value - voltageValue) > 0.2)
			{
				// start reporting after 110% of window length passed
				_firstTimestampToReport = timestamp + (long)Math.Round(1.1 * _windowSize / _fps * TimeSpan.TicksPerSecond);
			}

			_previousVoltage = voltageValue;

			// Non-finite input discards the current results but keeps both queues, so estimation
			// continues once valid samples arrive.
			if (sample.IsNaNOrInfinite())
			{
				_estimationResults = null;
				return;
			}

			// The first valid sample after start, or after a long gap, sets the initial reporting
			// delay.
			if (_firstTimestampToReport == null)
			{
				// Five windows; scaling before dividing keeps the fraction: 5 * 10 / 30 gives 1.67 s.
				_firstTimestampToReport = timestamp + 5 * _windowSize * TimeSpan.TicksPerSecond / _fps;
			}

			if (_lastProcessedTimestamp != null)
			{
				// The gap is measured from the last queued sample, not from the last input.
				var dt = timestamp - _lastProcessedTimestamp.Value;

				if (timestamp == _lastValidTimestamp)
				{
					// duplicate
					return;
				}

				if (Log.IsDebugEnabled)
				{
					Log.Debug(string.Format("EnqueueIfNeeded({0}, {1:0.00})", timestamp.ToDateTimeUtc().ToSortableUTCString(), sample));
				}

				// Input closer than one period to the last queued sample is only remembered, so
				// the queue advances in whole grid steps.
				if (dt < _samplingPeriod)
				{
					_lastValidSample = sample;
					_lastValidTimestamp = timestamp;
					return;
				}

				// Any gap longer than one period invalidates the current results.
				if (dt > _samplingPeriod)
				{
					var lastTimestamp = _lastProcessedTimestamp.Value;

					_estimationResults = null;

					if ((dt / _samplingPeriod) * _fps < _windowSize)
					{
						// Interpolated points sit at lastTimestamp + k * period, strictly before
						// timestamp. At 50 fps, a last value of 1.0 at 0 ms and a new 1.3 at 60 ms
						// give dx 3 and slope 0.1, so 1.1 is queued at 20 ms and 1.2 at 40 ms.
						var currTimestamp = lastTimestamp + _samplingPeriod;

						var dy = sample - _lastProcessedSample;
						var dx = ((double)timestamp - (double)_lastProcessedTimestamp.Value) / _samplingPeriod;
						double slope = dy / dx;
						var cy = _lastProcessedSample;

						if (Log.IsDebugEnabled)
						{
							string time = timestamp.ToDateTimeUtc().ToString("HH:mm:ss.fff");
							Log.Debug($"Received timestamp {time}, must interpolate several frames");
						}

						while (currTimestamp < timestamp)
						{
							cy += slope;
							EnqueueAndProcessIfPossible(currTimestamp, cy, true);
							currTimestamp += _samplingPeriod;
						}

						// A timestamp that falls between grid points is not queued. One that lands
						// exactly on the grid falls through, and the real sample is queued after
						// the interpolated ones.
						if (currTimestamp > timestamp)
						{
							// interpolation done, wait for another timestamp
							_lastValidSample = sample;
							_lastValidTimestamp = timestamp;
							return;
						}
					}
					else
					{
						// gap is too long, just clear the queues and wait for more reports
						_queue.Clear();
						_queueNormalized.Clear();
						_queueWindow = 0;
						// With the report time cleared, the next valid sample starts a fresh
						// five-window delay.
						_firstTimestampToReport = null;
					}
				}
			}

			_lastValidSample = sample;
			_lastValidTimestamp = timestamp;

			EnqueueAndProcessIfPossible(timestamp, sample);
		}

		/// <summary>
		/// Each stored sample enters both queues. The estimator runs before the oldest entry is
		/// dropped, so it sees a full window.
		/// </summary>
		private void EnqueueAndProcessIfPossible(long timestamp, double sample, bool interpolated = false)
		{
			if (timestamp % _samplingPeriod != 0)
			{
				// currently, the library requires at least FPS samples per second
				// don't save to queue and wait for proper timestamp
				return;
			}

			_queue.Enqueue(sample);
			_lastProcessedSample = sample;
			_lastProcessedTimestamp = timestamp;
			sample = _preprocessor(sample);
			sample = ObjectExt.CoalesceNaN(sample, 0); // note: median/other filters could return NaN
			_queueNormalized.Enqueue(sample);

			_queueWindow++;
			if (_queueWindow >= _windowSize)
			{
				// we got enough samples to run Prony
				if (!interpolated || _estSettings.EstAlgorithm.IsRecursive())
				{
					RunProny();
				}

				_queueWindow -= _overlap;
			}

			if (_queue.Length >= _windowSize)
			{
				_queue.Dequeue();
				_queueNormalized.Dequeue();
			}
		}

		/// <summary>
		/// Gets modes from the cache or the estimator and stores them in _estimationResults, either
		/// directly or after both tracking stages.
		/// </summary>
		private void RunProny()
		{
			IReadOnlyList<PronyMode> modeList;

			if (_resultsCache != null)
			{
				ModeList cachedValue = null;

				var timestamp = _lastProcessedTimestamp.Value;
				// Cache entries are grouped by interval start, settings Id, quantity code and PMU;
				// inside an entry, modes are keyed by the timestamp of the window's last sample.
				var intervalStart = timestamp.FloorToInterval(ModeCacheKey.Interval);
				var cacheKey = new ModeCacheKey(_estSettings.Id, intervalStart, _quantity, _pmuId);
				var cachedData = _resultsCache.Get(cacheKey);

				if (cachedData == null || !cachedData.Modes.TryGetValue(timestamp, out cachedValue))
				{
					cachedValue = GetModes();

					if (cachedValue != null)
					{
						// note: do not save the modes that were calculated prematurely when it comes to recursive
						// algorithms. those modes corespond to "initial" estimation, they're bogus and we don't
						// want them preserved in the cache.
						if (!_estSettings.EstAlgorithm.IsRecursive() || timestamp > (_firstTimestampToReport.Value + (500000000 / 10)))
						{
							// A missing entry is created on the first store; an existing entry
							// gets the new timestamp added and is written back.
							cachedData = cachedData ?? new ModeCacheData(cacheKey, null);
							cachedData.Modes[timestamp] = cachedValue; 
							_resultsCache.Put(cachedData);
						}
					}
				}

				// A null estimate or cache value becomes an empty mode list.
				modeList = cachedValue?.Modes ?? ModeList.Empty().Modes;
			} 
			else
			{
				modeList = GetModes().Modes;
			}

			if (Log.IsDebugEnabled)
			{
				Log.Debug("---");
				Log.Debug("RunProny modes at ", _lastProcessedTimestamp.Value.ToDateTimeUtc().ToSortableUTCString());
				for (int i = 0; i < modeList.Count; i++)
				{
					Log.Debug($"  M{i + 1}. {modeList[i]}");
				}
			}


			using (_profilerFn("ModeTracking"))
			{
				if (_disableModeTracking)
				{
					// Without tracking, modes stay in estimator order, and GetPronyValue's order
					// indexes this list directly.
					_estimationResults = modeList.ToList();
					return;
				}

				// The first tracker's output keeps only modes with Sigma above -0.6 and Zeta below
				// 30 and is fed to the second tracker. After the second tracker, failing modes
				// become PronyMode.NaN instead of being removed, so each slot keeps its position.
				Log.Debug("TRACKER1");

				// ReSharper disable once PossibleInvalidOperationException
				var trackedMods1 = _modeTracker
					.ApplyTracking(_lastProcessedTimestamp.Value, modeList)
					.Where(x => x.Mode.Sigma > -0.6 && x.Mode.Zeta < 30)
					.Select(x => x.Mode);

				Log.Debug("TRACKER2");

				// ReSharper disable once PossibleInvalidOperationException
				var trackedMods2 = _modeTracker2
					.ApplyTracking(_lastProcessedTimestamp.Value, trackedMods1.ToList())
					.Select(x => {
						return x.Mode.Sigma > -0.6 && x.Mode.Zeta < 30 ? x.Mode : PronyMode.NaN;
					})
					.ToList();

				Log.Debug("RESULTS");

				// render the results
				_estimationResults = trackedMods2;
			}
		}

		/// <summary>
		/// Copies the normalized window into the reused _tempArray and times the estimator call
		/// under _profilerInfo.
		/// </summary>
		private ModeList GetModes()
		{
			for (int i = 0; i < _windowSize; i++)
			{
				_tempArray[i] = _queueNormalized[i];
			}

			using (_profilerFn(_profilerInfo))
				return _estimator.EstimateModes(_tempArray);
		}

		/// <summary>
		/// Returns NaN until a sample has been queued and whenever results are cleared. Prony
		/// features read one property of the mode at position order, with phase converted to
		/// degrees; order 2 needs at least three modes. PronyFilteredSignal returns the oldest
		/// preprocessed sample, and any other feature returns the oldest raw sample.
		/// </summary>
		internal double GetPronyValue(long timestamp, AnalysisProcessing _pronyFeature, int order)
		{
			if (_lastProcessedTimestamp == null)
			{
				return Double.NaN;
			}

			if (_estimationResults == null)
			{
				return Double.NaN;
			}

			if (_pronyFeature.IsProny())
			{
				// fetch cached values
				var results = _estimationResults;

				if (results.Count <= order)
				{
					return Double.NaN;
				}

				// Recursive estimators hide early estimates until _firstTimestampToReport; when
				// that time is null, the lifted comparison is false and nothing is hidden.
				if (_estSettings.EstAlgorithm.IsRecursive() && timestamp < _firstTimestampToReport)
				{
					return Double.NaN;
				}
				
				switch (_pronyFeature)
				{
					case AnalysisProcessing.Magnitude: return results[order].Magnitude;
					case AnalysisProcessing.Phase: return PhasorCalculator.RadianToDegrees(results[order].Phase);
					case AnalysisProcessing.PhasorSigma: return results[order].Sigma;
					case AnalysisProcessing.PhasorZeta: return results[order].Zeta;
					case AnalysisProcessing.Energy: return results[order].Energy;
					case AnalysisProcessing.Frequency: return results[order].Freq;
					default: return PeekSample();
				}
			}

			if (_pronyFeature == AnalysisProcessing.PronyFilteredSignal)
			{
				return PeekNormalizedSample();
			}

			return PeekSample();
		}

		#region Queueing

		/// <summary>
		/// Oldest preprocessed sample, or NaN while fewer than _windowSize - 1 samples are stored.
		/// </summary>
		private double PeekNormalizedSample()
		{
			if (_queueNormalized.Count < _windowSize - 1)
			{
				return double.NaN;
			}

			return _queueNormalized.First();
		}

		/// <summary>
		/// Raw counterpart of PeekNormalizedSample, with the same fill requirement.
		/// </summary>
		private double PeekSample()
		{
			if (_queue.Count < _windowSize - 1)
			{
				return double.NaN;
			}

			return _queue.First();
		}

		#endregion
	}


	public class BandPassFilter
	{
	}

	/// <summary>
	/// Integrates sample-to-sample differences with leak factor _dcFilterFactor and drops any
	/// difference larger than the step threshold. The integrated state is smoothed with
	/// _lowpassFactor and scaled by _outputGain.
	/// </summary>
	public class DcAndStepBlocker
	{
		bool _started = false;

		private readonly double _stepDetectionThreshold;
		private readonly double _lowpassFactor;
		private readonly double _dcFilterFactor;

		private readonly double _outputGain;

		double _previousSample = 0;
		double _state = 0;

		double _output = Double.NaN;


		public DcAndStepBlocker(double dcFilterFactor = 0.99, double lowpassFactor = 0.9, double stepDetectionThreshold = 0.2, double outputGain = 1.0)
		{
			_dcFilterFactor = dcFilterFactor;
			_lowpassFactor = lowpassFactor;
			_stepDetectionThreshold = stepDetectionThreshold;
			_outputGain = outputGain;
		}

		public double Process(double sample)
		{
			// Invalid input resets all state, so the next valid sample is treated as the first
			// one.
			if (sample.IsNaNOrInfinite())
			{
				sample = 0;
				_state = 0;
				_started = false;
				_previousSample = 0;
				_output = Double.NaN;
				return Double.NaN;
			}

			// The first sample only primes _previousSample and yields _state, which is 0 after
			// construction or a reset.
			if (!_started)
			{
				_started = true;
				_output = _state;
			}
			else
			{
				var dt = sample - _previousSample;

				// A jump of 0.3 against a threshold of 0.15 counts as no change, so level steps
				// never enter the state.
				if (Math.Abs(dt) > _stepDetectionThreshold)
				{
					// oh, oh, something weird happening here...
					dt = 0;
				}

				// With the queue's settings, samples of 1.0 and then 1.1 give dt 0.1 and state
				// 0.1. The output becomes 0 + 0.9 * 0.1 = 0.09, returned as 0.09 * 1.04 = 0.0936.
				_state = _dcFilterFactor * _state + dt;
				if (_output == Double.NaN)
				{
					_output = _state;
				}
				else
				{
					_output = _output + _lowpassFactor * (_state - _output);
				}
			}

			_previousSample = sample;

			return _output * _outputGain;
		}
	}
}
