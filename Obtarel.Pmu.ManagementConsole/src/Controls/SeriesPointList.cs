/*
 * Wraps a sample array as a ZedGraph point list without copying it; Count and the indexer read the
 * array directly, and GetPoints yields each index in turn.
 */
using System;
using System.Collections.Generic;
using ZedGraph;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    /// <summary>
    /// Adapts raw samples to ZedGraph's point list. X is the sample index.
    /// </summary>
    class SeriesPointList : IPointList, ICloneable
    {
        private readonly short[] _samples;

        public SeriesPointList(short[] samples)
        {
            _samples = samples;
        }

        public PointPair this[int index]
        {
            get { return new PointPair(index, _samples[index]); }
        }

        public IEnumerable<PointPair> GetPoints()
        {
            for (var i = 0; i < _samples.Length; i++)
                yield return this[i];
        }

        public int Count
        {
            get { return _samples.Length; }
        }

        /// <summary>
        /// The clone shares the same array, so later changes to it appear in both.
        /// </summary>
        public object Clone()
        {
            return new SeriesPointList(_samples);
        }
    }
}
