/*
 * Computes one component of a phase-to-earth loop impedance. The phase voltage is divided by the
 * phase current plus three times ImpedanceFactor times the residual current, with both currents
 * negated first. Frames with a NaN magnitude, or with both voltage and current too low, give NaN.
 * Every path records its result as LastValue.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;
using Vector = Obtarel.MathExt.Vector;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Calculates impedance loop measurement on P-E system
    /// </summary>
    class PELoopImpedanceGetter: IGetterInfo
    {
        private readonly DistanceProtectionSettings _distSett;
        private readonly ValueDefinition _valdef;
        private readonly int _targetIndex;
        private TimestampedValue _last;

        /// <summary>
        /// Voltage 1
        /// </summary>
        private readonly IVectorValueGetter _u1;

        /// <summary>
        /// Current 1 
        /// </summary>
        private readonly IVectorValueGetter _i1;
        
        /// <summary>
        /// Io; 
        /// </summary>
        private readonly IVectorValueGetter _io;

        public int TargetIndex => _targetIndex;

        public TimestampedValue LastValue => _last;

        public PELoopImpedanceGetter(DistanceProtectionSettings distSett, ValueDefinition valdef, 
            IVectorValueGetter u1getter, IVectorValueGetter i1getter, IVectorValueGetter iogetter, int arrayIndex)
            
        {
            this._distSett = distSett;
            this._valdef = valdef;
            this._u1 = u1getter;
            this._i1 = i1getter;
            this._io = iogetter;
            _targetIndex = arrayIndex;
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            Vector u1 = _u1.GetValue(measurement);
            // Negating the current reverses its direction in the quotient. The residual current
            // below is negated too, so both terms follow one sign convention.
            Vector i1 = -_i1.GetValue(measurement);

            if (u1.Abs.IsNaN() || i1.Abs.IsNaN())
            {
                _last = new TimestampedValue(measurement.Timestamp, double.NaN);
                return double.NaN;
            }

            // Simplification from Python, Don't make any calculation if voltage / current is too low 
            if (u1.Abs < _distSett.NominalPhaseVoltage*0.3)
            {
                // NaN is returned only when both limits fail. With a nominal phase voltage of 100
                // and a nominal current of 10, u1 = 20 with i1 = 0.5 is skipped, while u1 = 20
                // with i1 = 5 is still computed.
                if (i1.Abs < _distSett.NominalCurrent*0.1)
                {
                    _last = new TimestampedValue(measurement.Timestamp, double.NaN);
                    return double.NaN;
                }
            }

            var io = -_io.GetValue(measurement);
            var deltaI = i1 + _distSett.ImpedanceFactor*3.0*io;

            var value = u1/deltaI;
            // The complex quotient is reduced to the single number selected by the value
            // definition's Property.
            var res = value.GetValue(_valdef.Property);

            _last = new TimestampedValue(measurement.Timestamp, res);
            return res;
        }

        public override string ToString()
        {
            return $"P-E ZLoopGetter ({_u1}/({_i1}+k*3*{_io})";
        }
    }
}
