/*
 * Differentiates an absolute getter over time. Each GetValue passes the parent's value and the
 * measurement timestamp to a private SimpleDerivator, then stores the result with that timestamp
 * as LastValue.
 */
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Diffferentiator
    /// </summary>
    class DiffGetter: IGetterInfo
    {
        private readonly IGetterInfo _parent;
        private readonly SimpleDerivator _derivator;
        private TimestampedValue _last;

        public TimestampedValue LastValue => _last;

        /// <summary>
        /// TargetIndex comes from the parent, so the derivative is written to the same result slot
        /// the parent would use.
        /// </summary>
        public int TargetIndex => _parent.TargetIndex;

        public DiffGetter(IGetterInfo parent)
        {
            this._parent = parent;
            this._derivator = new SimpleDerivator();
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            double inputValue = _parent.GetValue(measurement);
            double resValue = _derivator.GetDiff(inputValue, measurement.Timestamp);

            _last = new TimestampedValue(measurement.Timestamp, resValue);
            return resValue;
        }

        public override string ToString()
        {
            return $"BesselAbs({_parent})";
        }
    }
}
