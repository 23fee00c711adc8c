/*
 * Wraps an absolute getter: each GetValue takes the parent's value, smooths it with a private
 * BesselValueFilter, and stores the output with the measurement's timestamp as LastValue.
 * TargetIndex comes from the parent.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    /// Filtering Getter
    /// </summary>
    class BesselFilter: IGetterInfo
    {
        private readonly IGetterInfo _parent;
        private readonly BesselValueFilter _filter;
        private TimestampedValue _last;

        public int TargetIndex => _parent.TargetIndex;

        public TimestampedValue LastValue => _last;

        public BesselFilter(IGetterInfo parent, double? initialValue)
        {
            this._parent = parent;
            this._filter = new BesselValueFilter(initialValue);
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            // Every call advances the filter's history, so call this once per measurement. For the
            // first three readings both the result and LastValue are NaN.
            double inputValue = _parent.GetValue(measurement);
            double resValue = _filter.Filter(inputValue);
            _last = new TimestampedValue(measurement.Timestamp, resValue);
            return resValue;
        }
    }
}
