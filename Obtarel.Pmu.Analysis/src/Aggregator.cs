/*
 * Buckets multi-channel measurements into fixed-length time slots and reduces each slot to one
 * min, value and max entry per channel. Aggregator creates one ValueAggregator and one result list
 * per channel. It feeds each finite sample to the aggregator at the same index. When a sample
 * falls into a new slot, it writes out every channel's running state and resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis {
	public class Aggregator {
		private readonly Func<string, IDisposable> _stepProfiler;

		public Aggregator(Func<string, IDisposable> stepProfiler) {
			_stepProfiler = stepProfiler;
		}

		public List<AggregateChannel> GetAggregatesForSpecificChannels(
			Range<long> timeRange,
			List<ValueDefinition> channels,
			long aggregateDurationTicks,
			IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> measurements,
			bool allowInvalidGps) {
			var channelsResultList = new List<List<WeightedTimestampedAggregateValues>>();
			var aggregates = new List<AggregateChannel>();

			using (_stepProfiler("GetAggregatesForSpecificChannels")) {
				var aggregators = new List<ValueAggregator>();

				// Channel order here must match the order of measurementsSet.Values, because
				// values are paired with aggregators by index.
				foreach (var chDef in channels) {
					var agg = new ValueAggregator(chDef);
					aggregators.Add(agg);
					var channelResultsList = new List<WeightedTimestampedAggregateValues>();
					var aggregate = new AggregateChannel(channelResultsList.AsIndexable(), chDef);
					channelsResultList.Add(channelResultsList);
					aggregates.Add(aggregate);
				}

				long currentTimestampStart = timeRange.Start;
				long prevCheckedTimestamp = 0;
				long currentCheckedTimestamp = 0;

				foreach (var measurementsSet in measurements) {
					// Floors the timestamp to its slot start, counted from timeRange.Start: with
					// start 1000, duration 100 and timestamp 1250, 250/100 = 2, so the slot starts
					// at 1200. Integer division truncates toward zero, so a timestamp less than
					// one duration before the start maps to the start.
					currentCheckedTimestamp = ((measurementsSet.Timestamp - currentTimestampStart) / aggregateDurationTicks * aggregateDurationTicks) + currentTimestampStart;

					// A slot is written out each time the slot changes, so returning to an earlier
					// slot adds a second entry for it; zero in prevCheckedTimestamp stands for no
					// slot open yet.
					if (currentCheckedTimestamp != prevCheckedTimestamp) {
						if (prevCheckedTimestamp > 0) {
							CollectAllAggregatesAndReset(aggregators, channelsResultList, prevCheckedTimestamp);
						}

						prevCheckedTimestamp = currentCheckedTimestamp;
					}

					for (int i = 0; i < measurementsSet.Values.Length; i++) {
						NullableDouble val = measurementsSet.Values[i];

						// A finite sample sets HasData even when the GPS branch below does not
						// process it, so a slot can carry HasData with NaN min, value and max.
						if (val.HasValue && !double.IsNaN(val.Value) && !double.IsInfinity(val.Value)) {
							var aggregator = aggregators[i];
							aggregator.Flags |= AggregateCacheFlags.HasData;

							// One invalid-GPS sample marks the whole slot, and the marker stays
							// until Reset.
							if (allowInvalidGps) {
								aggregator.Process(val.Value);

								if (!val.IsGpsValid) {
									aggregator.Gps = AggregateGpsQuality.InvalidOnlySample;
								}
							} else {
								if (val.IsGpsValid) {
									aggregator.Process(val.Value);
								} else {
									aggregator.Gps = AggregateGpsQuality.AllInvalid;
								}
							}
						}
					}
				}

				if (prevCheckedTimestamp > 0) {
					CollectAllAggregatesAndReset(aggregators, channelsResultList, prevCheckedTimestamp);
				}
			}

			return aggregates;
		}

		/// <summary>
		/// Appends exactly one entry per channel for the slot starting at previousTicks, including
		/// channels without samples (NaN values, cleared flags). PhaseDisplacement channels store
		/// the slot's first sample instead of its average.
		/// </summary>
		private void CollectAllAggregatesAndReset(List<ValueAggregator> aggregators, List<List<WeightedTimestampedAggregateValues>> resultValues, long previousTicks) {
			for (int i = 0; i < aggregators.Count; i++) {
				var agg = aggregators[i];
				var valuetoSave = agg.ValDef.Processing == AnalysisProcessing.PhaseDisplacement
					? agg.First
					: agg.Avg;

				resultValues[i].Add(
					new WeightedTimestampedAggregateValues(
						previousTicks,
						agg.Flags,
						agg.Gps,
						agg.Min,
						valuetoSave,
						agg.Max
					)
				);

				agg.Reset();
			}
		}
	}

	public class ValueAggregator {
		public readonly ValueDefinition ValDef;
		private double _first, _min, _max, _sum;
		private int _count;
		public AggregateCacheFlags Flags;
		public AggregateGpsQuality Gps;

		public double First { get { return _count <= 0 ? double.NaN : _first; } }

		public double Min { get { return _count <= 0 ? double.NaN : _min; } }

		public double Max { get { return _count <= 0 ? double.NaN : _max; } }

		public double Avg { get { return _count <= 0 ? double.NaN : _sum / _count; } }

		public int Count { get { return _count; } }

		public ValueAggregator(ValueDefinition valdef) {
			ValDef = valdef;
			Reset();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void Reset() {
			_first = double.NaN;
			// Starting min at MaxValue and max at MinValue lets the first Process call replace
			// both; the getters hide these sentinels by returning NaN while the count is zero.
			_min = double.MaxValue;
			_max = double.MinValue;
			_sum = 0;
			_count = 0;
			// Flags is cleared, so a collected bucket carries HasData only when a finite sample
			// arrived in it.
			Flags = default(AggregateCacheFlags);
			Gps = AggregateGpsQuality.Valid;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public void Process(double currentValue) {
			if (_count == 0) {
				_first = currentValue;
			}

			if (currentValue < _min) {
				_min = currentValue;
			}

			if (currentValue > _max) {
				_max = currentValue;
			}

			_sum += currentValue;
			_count++;
		}
	}
}
