using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Compensation
{
    public class SinglePhaseCompensator : IPhaseCompensator
    {
        /// <summary>
        /// This offset is added to the divisor in ProcessPhase, so the 1/magnitude term stays
        /// finite at zero magnitude. At zero it is PhaseCoeff3 * 100.
        /// </summary>
        private const double MinNormalizedLevel = 0.01;
        private readonly Clamp _clamp;
        private readonly double _scalingFactor;
        private static readonly ILog Log = LogManager.GetLogger(typeof(SinglePhaseCompensator));
        /// <summary>
        /// These are the native factors in effect during calibration. The ten-percent range is one
        /// tenth of the full range.
        /// </summary>
        private static readonly Dictionary<Tuple<ClampType, CurrentRange>, double>
   FactorUsedDuringCalibration = new Dictionary<Tuple<ClampType, CurrentRange>, double>
            {
                {Tuple.Create(ClampType.OldClass01, CurrentRange.TenPercent), 3.031e-4},
                {Tuple.Create(ClampType.OldClass01, CurrentRange.Full), 3.031e-3},
                {Tuple.Create(ClampType.UserType1, CurrentRange.TenPercent), 1e-4},
                {Tuple.Create(ClampType.UserType1, CurrentRange.Full), 1e-3},
                {Tuple.Create(ClampType.Class03, CurrentRange.TenPercent), 5e-5},
                {Tuple.Create(ClampType.Class03, CurrentRange.Full), 5e-4}
            };

        public static double GetFactorUsedDuringCalibration(Clamp clamp)
        {
            var type = clamp.Type;
            // Every type other than OldClass01 and UserType1 falls back to the Class03 factors.
            if (type != ClampType.OldClass01 && type != ClampType.UserType1)
            {
                type = ClampType.Class03;
            }
            return FactorUsedDuringCalibration[Tuple.Create(type, clamp.CurrentRange)];                                     
        }
        public SinglePhaseCompensator(Clamp clamp, double iNativeFactor)
        {
            _clamp = clamp;
            var usedFactor = GetFactorUsedDuringCalibration(clamp);
            // Example: a native factor of 2e-3 with a UserType1 full-range clamp (1e-3) gives a
            // scale of 2. A measured 10 A is then corrected as 5.
            this._scalingFactor = iNativeFactor/usedFactor;
            Log.Debug("SinglePhaseCompensator created for clamp ", _clamp, ", with scaling factor ", _scalingFactor);
           
        }

        public VectorValue Process(VectorValue vector)
        {
            if (!_clamp.IsCalibrated) return vector;

            float magnitude = vector.Amplitude;
            float phase = vector.Angle;

            // Ampl/Phase clamp correction happens on normalized magnitude
            // C++ equivalent (from generateAveSums.cpp):
            // vMagdbl = (vMagdbl /console_power.getC001Range()); 
            double normalizedMagnitude = magnitude / _scalingFactor;
            
            // Using separate denormalized and normalized magnitude 
            // allows us to compute the final magnitude and the 
            // phase in a separate order. More precisely, one of two
            // things happen:
            // 1) compute phase based on normalized magnitude, 
            // and apply to original
            // 2) compute magnitude on original using 
            // phase computed from normalized magnitude
            //
            // In our case, we do (2), because this is how C++ code
            // compensates (as found in generateAveSums.cpp).                     
            magnitude = (float) (ProcessMag(normalizedMagnitude) * _scalingFactor);
            // The phase correction uses the normalized magnitude and the original angle. The order
            // relative to the magnitude line does not matter.
            phase = (float) ProcessPhase(phase, normalizedMagnitude);

            return VectorValue.CreateFromMagAngle(vector.Quantity, vector.PhaseNumber, magnitude, phase);
        }

        private double ProcessMag(double magnitude)
        {
            // This is a quadratic around AmplitudeCoeff1, plus an offset and a linear term, and
            // the sum is added to the input magnitude.
            double cor = magnitude - _clamp.AmplitudeCoeff1;
            double phaser =  _clamp.AmplitudeCoeff0*cor*cor + _clamp.AmplitudeCoeff2 +
                             _clamp.AmplitudeCoeff3*magnitude;

            return magnitude + phaser;
        }

        private double ProcessPhase(double phase, double magnitude)
        {
            double dAngOut = _clamp.PhaseCoeff0 + _clamp.PhaseCoeff1*magnitude +
                             _clamp.PhaseCoeff2*magnitude*magnitude +
                             _clamp.PhaseCoeff3/(magnitude + MinNormalizedLevel);

            // The computed offset is subtracted, in the same units as the stored angle.
            return phase - dAngOut;
        }
    }
}
