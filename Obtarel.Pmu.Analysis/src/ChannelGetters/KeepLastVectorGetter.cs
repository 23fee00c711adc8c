/*
 * Vector counterpart of KeepLastValueGetter: the parent's Vector is fetched once per distinct
 * timestamp and returned from the cache for any later call with that timestamp.
 */
using System;
using Obtarel.MathExt;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Cache last vector value
    /// </summary>
    class KeepLastVectorGetter: IVectorValueGetter
    {
        private readonly IVectorValueGetter _parent;

        private Vector _previousValue;

        /// <summary>
        /// Because the cache starts at the largest tick count, the first measurement triggers a
        /// fetch unless it carries exactly that timestamp.
        /// </summary>
        private long _previousTimestamp = DateTime.MaxValue.Ticks;

        public KeepLastVectorGetter(IVectorValueGetter parent)
        {
            this._parent = parent;
        }

        public Vector GetValue(IMeasurement measurement)
        {
            // The timestamp is the only cache key, so a different measurement with the same
            // timestamp returns the cached vector.
            if (measurement.Timestamp != _previousTimestamp)
            {
                _previousValue = _parent.GetValue(measurement);
                _previousTimestamp = measurement.Timestamp;
            }

            return _previousValue;
        }

        internal static KeepLastVectorGetter Create(IVectorValueGetter parent)
        {
            return new KeepLastVectorGetter(parent);
        }

        public override string ToString()
        {
            return $"KeepLastVect({_parent})";
        }
    }
}
