/*
 * Computes one component of a phase-to-phase loop impedance as (u1 − u2) / (i1 − i2) on complex
 * vectors, with both currents negated first. Frames where u1 or i1 has a NaN magnitude, or where
 * u1 and i1 are both low, give NaN. Every path stores the result with its timestamp as LastValue.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;
using Vector = Obtarel.MathExt.Vector;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Calculates impedance loop measurement on P-P system
    /// </summary>
    /// <remarks>
    ///     See Master Python script, function: EntityChannel.get_alpha_R_vs_X_component_P_P(self):
    /// </remarks>
    class PPLoopImpedanceGetter: IGetterInfo
    {
        private readonly DistanceProtectionSettings _distSett;
        private readonly ValueDefinition _valdef;
        private readonly int _targetIndex;
        private TimestampedValue _last;

        /// <summary>
        /// Voltage1
        /// </summary>
        private readonly IVectorValueGetter _u1;

        /// <summary>
        /// Voltage 2
        /// </summary>
        private readonly IVectorValueGetter _u2;
        
        /// <summary>
        /// Current 1
        /// </summary>
        private readonly IVectorValueGetter _i1;
        
        /// <summary>
        /// Current 2
        /// </summary>
        private readonly IVectorValueGetter _i2;

        public int TargetIndex => _targetIndex;

        public TimestampedValue LastValue => _last;

        public PPLoopImpedanceGetter(DistanceProtectionSettings distSett, ValueDefinition valdef, 
            IVectorValueGetter u1getter, IVectorValueGetter u2getter,
            IVectorValueGetter i1getter, IVectorValueGetter i2getter, int arrayIndex)
            
        {
            this._distSett = distSett;
            this._valdef = valdef;
            this._u1 = u1getter;
            this._u2 = u2getter;
            this._i1 = i1getter;
            this._i2 = i2getter;
            _targetIndex = arrayIndex;
        }

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            Vector u1 = _u1.GetValue(measurement);
            Vector u2 = _u2.GetValue(measurement);
            Vector i1 = -_i1.GetValue(measurement);
            // Both currents are negated, so i1 − i2 equals the raw i2 − i1, which flips the sign
            // of the quotient compared with the raw currents.
            Vector i2 = -_i2.GetValue(measurement);

            if (u1.Abs.IsNaN() || i1.Abs.IsNaN())
            {
                _last = new TimestampedValue(measurement.Timestamp, double.NaN);
                return double.NaN;
            }

            // Simplification from Python, Don't make any calculation if voltage / current is too low 
            if (u1.Abs < _distSett.NominalPhaseVoltage*0.3)
            {
                if (i1.Abs < _distSett.NominalCurrent*0.1)
                {
                    _last = new TimestampedValue(measurement.Timestamp, double.NaN);
                    return double.NaN;
                }
            }

            Vector deltaU = u1 - u2;
            Vector deltaI = i1 - i2;

            var value = deltaU/deltaI;
            // The complex quotient is reduced to the one number selected by the value definition's
            // Property, and that number is stored and returned.
            var res = value.GetValue(_valdef.Property);

            _last = new TimestampedValue(measurement.Timestamp, res);
            return res;
        }

        public override string ToString()
        {
            return $"P-P ZLoopGetter ({_u1}-{_u2}/{_i1}-{_i2})";
        }
    }
}
