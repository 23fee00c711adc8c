/*
 * Relative counterpart of DiffGetter: the value a relative getter computes from a measurement and
 * its reference is differentiated by a private SimpleDerivator.
 */
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Diffferentiator of relative signal
    /// </summary>
    class DiffRelativeGetter: IRelativeGetterInfo
    {
        private readonly IRelativeGetterInfo _parent;
        private readonly SimpleDerivator _derivator;

        public int TargetIndex => _parent.TargetIndex;

        public DiffRelativeGetter(IRelativeGetterInfo parent)
        {
            this._parent = parent;
            this._derivator = new SimpleDerivator();
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
        {
            double inputValue = _parent.GetValue(measurement, relMeasurement);
            // Only the primary measurement's timestamp is passed, so the reference measurement's
            // timestamp plays no part in the time step.
            return _derivator.GetDiff(inputValue, measurement.Timestamp);
        }

        public override string ToString()
        {
            return $"d/dt({_parent})";
        }
    }
}
