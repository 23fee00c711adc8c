/*
 * Relative counterpart of BesselFilter: it smooths a relative getter's value with its own
 * BesselValueFilter and keeps no LastValue.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Filtering Getter
    /// </summary>
    class BesselRelativeFilter : IRelativeGetterInfo
    {
        private readonly IRelativeGetterInfo _parent;
        private readonly BesselValueFilter _filter;

        public int TargetIndex => _parent.TargetIndex;

        /// <summary>
        /// With the default null initial value, the filter seeds its output history from its first
        /// inputs instead of from a fixed level.
        /// </summary>
        public BesselRelativeFilter(IRelativeGetterInfo parent, double? initialValue = null)
            
        {
            this._parent = parent;
            this._filter = new BesselValueFilter(initialValue);
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement, IMeasurement refMeasurement)
        {
            // Each call moves the filter state on, but a non-finite parent value returns NaN
            // without changing that state.
            double inputValue = _parent.GetValue(measurement, refMeasurement);
            return _filter.Filter(inputValue);
        }

        public override string ToString()
        {
            return $"BesselRel({_parent})";
        }
    }
}
