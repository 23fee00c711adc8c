/*
 * Applies an AngleNormalizer in the chosen mode to a relative getter's value, such as an angle
 * difference, and reports it under the parent's TargetIndex.
 */
using System.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Account for jumps of angles>= +-π with constant angle deltas
    /// </summary>
    class RelativeNormalizedAngleGetter : IRelativeGetterInfo
    {
        private readonly IRelativeGetterInfo _parent;
        private readonly AngleNormalizer _angleNormalizer;

        public RelativeNormalizedAngleGetter(IRelativeGetterInfo parent, AngleAdjustment adjustment)
        {
            this._parent = parent;
            _angleNormalizer = new AngleNormalizer(adjustment);
        }

        public int TargetIndex => _parent.TargetIndex;

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement, IMeasurement refMeasurement)
        {
            double inputValue = _parent.GetValue(measurement, refMeasurement);
            // In Unwrap mode the normalizer keeps its previous output, so calls should come in
            // time order for one channel pair. Non-finite input returns NaN without updating that
            // output.
            return _angleNormalizer.Process(inputValue);
        }

        public override string ToString()
        {
            return $"RelNormalizer({_parent})";
        }
    }
}
