/*
 * Counts values into bins bounded by sorted thresholds. The counts array has one slot per
 * threshold plus a final slot. Insert finds a value's slot by binary search over the copied
 * thresholds, and turns a negative search result into a slot index with ~. Dump writes each count
 * beside its threshold and ends with the extra slot.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Obtarel.Collections;

namespace Obtarel.Diagnostics
{
    /// <summary>Thread-unsafe Histogram implementation</summary>
    public class Histogram
    {
        private readonly double[] _binValues;
        private readonly long[] _binCounts;
        private readonly IIndexable<double> _valuesIndexer;
        private readonly IIndexable<long> _countsIndexer;

        /// <param name="bins">Bins are values of the histogram thresholds. Bins must be sorted.</param>
        public Histogram(params double[] bins)
        {
            int binsCount = bins.Length;
            _binCounts = new long[binsCount + 1]; // one more element for any value exceeding the max bin

            _countsIndexer = _binCounts.AsIndexable();
            // ToArray copies the thresholds, so later changes to the caller's array do not shift
            // the bins.
            _binValues = bins.ToArray();
            _valuesIndexer = _binValues.AsIndexable();
        }

        public Histogram(int binCount, double maxValue)
        {
            // Builds evenly spaced thresholds from the bin width up to maxValue. For 4 bins and a
            // maxValue of 100 the width is 25, the thresholds are 25, 50, 75 and 100, and there
            // are five count slots.
            double threshold = maxValue / binCount;
            _binCounts = new long[binCount + 1]; //one bin for any out of range values
            _countsIndexer = _binCounts.AsIndexable();
            _binValues = Enumerable.Range(1, binCount).Select(i => i * threshold).ToArray();
            _valuesIndexer = _binValues.AsIndexable();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementBin(int idx)
        {
            // There is no range check: idx must lie from 0 to the threshold count, or the array
            // access throws.
            _binCounts[idx]++;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Insert(double value)
        {
            int index = _valuesIndexer.BinarySearch(value);

            if (index < 0)
            {
                index = ~index;
            }

            IncrementBin(index);
        }

        public IIndexable<long> Counts => _countsIndexer;
        public IIndexable<double> BinValues => _valuesIndexer;

        public void Dump(StringBuilder sb)
        {
            for (int i = 0; i < _binValues.Length; i++)
            {
                sb.Append(_binCounts[i]);
                sb.Append("(<");
                sb.Append(_binValues[i].ToStringInvariant("0.0"));
                sb.Append("); ");
            }

            sb.Append(_binCounts.Last());
            sb.Append("(>");
            sb.Append(_binValues.Last().ToStringInvariant("0.0"));
            sb.Append(")");

            sb.AppendLine();
        }
    }
}
