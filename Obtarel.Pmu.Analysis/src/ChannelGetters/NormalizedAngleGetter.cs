/*
 * Wraps an absolute angle getter with an AngleNormalizer in the chosen mode. It records each
 * adjusted angle with its timestamp as LastValue and writes to the parent's TargetIndex.
 */
using System.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Account for jumps of angles>= +-π with constant angle deltas
    /// </summary>
    class NormalizedAngleGetter : IGetterInfo
    {
        private readonly IGetterInfo _parent;
        private readonly AngleNormalizer _angleNormalizer;
        private TimestampedValue _last;

        public TimestampedValue LastValue => _last;

        public NormalizedAngleGetter(IGetterInfo parent, AngleAdjustment adjustment)
        {
            this._parent = parent;
            _angleNormalizer = new AngleNormalizer(adjustment);
        }

        public int TargetIndex => _parent.TargetIndex;

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            double inputValue = _parent.GetValue(measurement);
            // In Unwrap mode the normalizer remembers its previous output, so this instance
            // expects one channel's samples in time order. NaN or infinite input gives NaN and
            // leaves that memory unchanged.
            double resValue = _angleNormalizer.Process(inputValue);

            _last = new TimestampedValue(measurement.Timestamp, resValue);
            return resValue;
        }

        public override string ToString()
        {
            return $"AbsNormalizer({_parent})";
        }
    }
}
