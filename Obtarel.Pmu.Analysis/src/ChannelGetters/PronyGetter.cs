/*
 * Feeds one power channel into a ModeEstimationQueue and reports a modal estimate from it. Each
 * call reads the power, which becomes NaN when a per-unit voltage getter is present and reports an
 * unusable voltage. It enqueues the power with the timestamp and voltage, then asks the estimator
 * for the value named by the definition's processing and phase number. That value becomes
 * LastValue.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Getter for Prony analysis
    /// </summary>
    class PronyGetter : IRelativeGetterInfo, IGetterInfo
    {
        private readonly ModeEstimationQueue _estimator;
        private readonly ISimpleValueGetter _parent;
        private readonly ISimpleValueGetter _puVoltage;
        private readonly ValueDefinition _pronyDef;
        private readonly int _reqChIndex;
        private TimestampedValue _lastReported;

        public int TargetIndex => _reqChIndex;

        public TimestampedValue LastValue => _lastReported;

        public PronyGetter(ModeEstimationQueue modeEstimator, ISimpleValueGetter parent, ISimpleValueGetter puVoltage,
            ValueDefinition valDef, int reqChIndex)
        {
            this._estimator = modeEstimator;
            this._parent = parent;
            _puVoltage = puVoltage;
            this._pronyDef = valDef;
            this._reqChIndex = reqChIndex;
        }

        /// <summary>
        /// Gets the value of primary measurement. Ignores secondary one
        /// </summary>
        public double GetValue(IMeasurement measurement, IMeasurement refMeasurement)
        {
            // The reference measurement is ignored, so relative and absolute use give identical
            // results.
            return this.GetValue(measurement);
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            double puVoltage = double.NaN;
            bool voltageValid = true;

            if (_puVoltage != null)
            {
                puVoltage = _puVoltage.GetValue(measurement);
                // A voltage of 0.05 per unit, or NaN, blanks the power. Without a voltage getter
                // the power is always read and NaN is passed as the voltage.
                if (puVoltage.IsNaN() || puVoltage < 0.1)
                {
                    voltageValid = false;
                }
            }

            var power = voltageValid ? _parent.GetValue(measurement) : double.NaN;
            _estimator.EnqueueIfNeeded(measurement.Timestamp, power, puVoltage);
            var res = _estimator.GetPronyValue(measurement.Timestamp, _pronyDef.Processing, _pronyDef.PhaseNumber);
            _lastReported = new TimestampedValue(measurement.Timestamp, res);

            return res;
        }

        public override string ToString()
        {
            return $"PronyRel({_parent})->[{_reqChIndex}]";
        }
    }
}
