/*
 * Counts values into bins whose markers act as upper bounds: a value goes to the first marker at
 * or above it, and values above the last marker are handled separately. Markers are supplied,
 * spread evenly over a range, or derived from the data's finite minimum and maximum. Counting runs
 * through a CalculatorState in three steps: StartProcessing, ProcessSingleValue per value, then
 * FinishProcessing. GetHistogram chains these steps, and callers can drive them directly to stream
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis {
	public class HistogramCalculator {
		private readonly double[] _bins;
		private readonly HistogramCalcOptions _options;
		private readonly int _numberOfBins;

		public double[] Bins { get { return _bins; } }

		public HistogramCalculator(int numberOfBins, HistogramCalcOptions options = HistogramCalcOptions.Default)
			: this((double[])null, options) {
			if (numberOfBins == 0) {
				throw new ArgumentOutOfRangeException("Number of bins (numberOfBins parameter) cannot be zero if bins are not explicitly specified");
			}
			_numberOfBins = numberOfBins;
		}

		public HistogramCalculator(double[] bins, HistogramCalcOptions options = HistogramCalcOptions.Default) {
			// The supplied array is stored by reference and sorted, because the lookup in
			// ProcessSingleValue needs ascending markers.
			_bins = bins;
			_options = options;

			if (bins != null) {
				_numberOfBins = bins.Length;
				_bins.InsertionSort();
			}
		}

		public HistogramCalculator(Range<double> yrange, int numberOfBins, HistogramCalcOptions options = HistogramCalcOptions.Default)
			: this(GenerateBins(yrange.Start, yrange.End, numberOfBins), options) { }

		public List<Point> GetHistogram(IEnumerable<double> values) {
			// Without fixed bins the markers come from the values themselves, so values is
			// enumerated twice.
			var bins = _bins ?? GenerateBins(values, _numberOfBins);

			if (bins.All(b => b.IsNaNOrInfinite())) {
				return bins.Select(b => new Point(b, 0)).ToList(); // All values are NaN, I want the returned bins to be NaN because the caller expects that, but
				// I still want to display a histogram so display zeroes.
			}

			var state = StartProcessing(bins, _options);
			foreach (var val in values) {
				ProcessSingleValue(state, val);
			}
			return FinishProcessing(state);
		}

		public class CalculatorState {
			public double[] bins;
			public int[] results;
			public int totalCount;
			public int countOutsideBins;
			public double largestItemOutsideBins;
			public HistogramCalcOptions options;
		}

		public static List<Point> FinishProcessing(CalculatorState state) {
			// Values past the last marker either get a new bin marked with the largest of them or
			// are added to the last bin. Array.Resize allocates new arrays, so the calculator's
			// _bins stays unchanged, but state is mutated, so this runs once after all values.
			if (state.countOutsideBins > 0 && !state.options.HasFlag(HistogramCalcOptions.IgnoreValuesOutsideBins)) {
				if (!state.options.HasFlag(HistogramCalcOptions.PlaceValuesOutsideBinsIntoLastBin)) {
					Array.Resize(ref state.bins, state.bins.Length + 1);
					Array.Resize(ref state.results, state.results.Length + 1);
					state.bins[state.bins.Length - 1] = state.largestItemOutsideBins;
					state.results[state.results.Length - 1] = 0;
				}

				state.results[state.results.Length - 1] += state.countOutsideBins;
			}

			Func<int, double> resultsProjection = c => c;

			if (!state.options.HasFlag(HistogramCalcOptions.ReturnCountsInsteadOfPercentages)) {
				double count = state.totalCount;
				// With no counted values this is 0/0, and every percentage becomes NaN.
				resultsProjection = c => c / count * 100;
			}

			if (state.options.HasFlag(HistogramCalcOptions.Cumulative)) {
				double sum = 0;
				var oldProjection = resultsProjection;
				// The captured running sum relies on Zip projecting each result once and in bin
				// order, which the single ToList pass provides.
				resultsProjection = c => sum += oldProjection(c);
			}

			return state.bins.Zip(state.results, (a, b) => new Point(a, resultsProjection(b))).ToList();
		}

		public static void ProcessSingleValue(CalculatorState state, double val) {
			if (val.IsNaNOrInfinite()) {
				return;
			}

			// A negative result is the complement of the insertion point, so idx becomes the first
			// marker at or above val: with markers 0, 10, 20, the value 10 gives 1, 15 gives 2 and
			// 25 gives 3, which is past the end.
			int idx = state.bins.IndexOf(val);
			if (idx < 0) {
				idx = ~idx;
			}

			if (idx == state.bins.Length) { // Value greater than the largest bin marker so just increment 
				state.countOutsideBins += 1;

				if (state.largestItemOutsideBins < val) {
					state.largestItemOutsideBins = val;
				}
			} else {
				state.results[idx] += 1;
			}

			// Values outside the bins still count toward the total, so with
			// IgnoreValuesOutsideBins the percentages sum below 100.
			++state.totalCount;
		}

		public static CalculatorState StartProcessing(double[] bins, HistogramCalcOptions options = HistogramCalcOptions.Default) {
			return new CalculatorState {
				bins = bins,
				results = new int[bins.Length],

				totalCount = 0,
				countOutsideBins = 0,
				largestItemOutsideBins = double.MinValue,

				options = options
			};
		}

		public static CalculatorState StartProcessing(Range<double> yrange, int numberOfBins, HistogramCalcOptions options = HistogramCalcOptions.Default) {
			return StartProcessing(GenerateBins(yrange.Coalesce(r => r.Start, double.NaN), yrange.Coalesce(r => r.End, double.NaN), numberOfBins), options);
		}

		public static double[] GenerateBins(IEnumerable<double> values, int numberOfBins) {
			double min = double.MaxValue;
			double max = double.MinValue;

			foreach (double val in values) {
				if (!val.IsNaNOrInfinite()) {
					if (min > val) {
						min = val;
					}

					if (max < val) {
						max = val;
					}
				}
			}

			// Min above max means no finite value was seen; NaN then makes every marker NaN.
			if (min > max) {
				min = double.NaN;
			}

			return GenerateBins(min, max, numberOfBins);
		}

		public static double[] GenerateBins(Range<double> yrange, int numberOfBins) {
			return GenerateBins(yrange.Coalesce(r => r.Start, double.NaN), yrange.Coalesce(r => r.End, double.NaN), numberOfBins);
		}

		public static double[] GenerateBins(double min, double max, int numberOfBins) {
			if (min.IsNaNOrInfinite()) {
				return Enumerable.Repeat(double.NaN, numberOfBins).ToArray();
			} else if (min == max || numberOfBins <= 1) {
				return new double[] { max };
			} else {
				// With min 0, max 10 and 5 bins the step is 2.5, so the markers run 0, 2.5, 5 and
				// onward toward max.
				double step = (max - min) / (numberOfBins - 1);
				return new RangeIterator<double>(Range.Create(min, max), x => x + step, true).ToArray();
			}
		}
	}
}
