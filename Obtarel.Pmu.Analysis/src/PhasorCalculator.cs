/*
 * Provides angle wrapping and unwrapping in degrees and radians, comparison metrics between two
 * phasors, a frequency estimate from two successive phasors, and a sliding-window DFT that turns
 * waveform samples into phasors. The static angle helpers feed the instance methods: GetAngle,
 * GetAngleDelta, GetAngleDeltaError and GetFrequency all pass their raw differences or Atan2
 * results through normalization. The class keeps no state beyond one shared instance, so calls
 * need no particular order.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Obtarel.Pmu.Analysis
{
    /// <summary>
    /// Contains static method for calculations on phasors.
    /// </summary>
    public class PhasorCalculator
    {
        /// <summary>
        /// The class has no instance fields, so a single shared instance serves every caller.
        /// </summary>
        private static readonly PhasorCalculator _instance = new PhasorCalculator();

        public static PhasorCalculator Instance
        {
            get
            {
                return _instance;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double NormalizeAngle(double degrees)
        {
            if (Double.IsNaN(degrees) || Double.IsInfinity(degrees)) return degrees;

            // Whole turns are removed first by truncating toward zero, so the loops below run at
            // most once. For example, 725 gives div 2 and leaves 5, while -725 leaves -5; 190 then
            // becomes -170, and exactly ±180 is kept as is.
            if (degrees > 360.0 || degrees < -360.0)
            {
                int div = (int)(degrees / 360.0);
                degrees = degrees - div * 360;
            }

            while (degrees > 180.0)
            {
                degrees -= 360.0;
            }

            while (degrees < -180.0)
            {
                degrees += 360.0;
            }

            return degrees;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double NormalizeAngleRadian(double radian)
        {
            if (Double.IsNaN(radian) || Double.IsInfinity(radian)) return radian;

            // Radian counterpart of NormalizeAngle, with the same steps and a result in [-π, π].
            if (radian > 2.0 * Math.PI || radian < -2.0 * Math.PI)
            {
                int div = (int)(radian / (2.0 * Math.PI));
                radian = radian - div * 2.0 * Math.PI;
            }

            while (radian > Math.PI)
            {
                radian -= 2 * Math.PI;
            }

            while (radian < -Math.PI)
            {
                radian += 2 * Math.PI;
            }

            return radian;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double UnwrapAngle(double prev, double next)
        {
            if (Double.IsNaN(prev) || Double.IsInfinity(prev) || Double.IsNaN(next) || Double.IsInfinity(next)) return next;

            // Shifts next by whole turns until it lies within 180 of prev, so a series can keep
            // counting past ±180 without jumps. For example, prev 170 and next -175 give 185.
            double diff = next - prev;
            if (diff > 360.0 || diff < -360.0)
            {
                // Large gaps are trimmed first: prev 0 and next 1000 give div 2 and leave 280,
                // which the first loop turns into -80.
                int div = (int)(diff / 360.0);
                next = next - div * 360;
            }

            while (next - prev > 180)
            {
                next -= 360;
            }

            while (prev - next > 180)
            {
                next += 360;
            }

            return next;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double UnwrapAngleRadian(double prev, double next)
        {
            if (Double.IsNaN(prev) || Double.IsInfinity(prev) || Double.IsNaN(next) || Double.IsInfinity(next)) return next;

            // Radian counterpart of UnwrapAngle.
            double diff = next - prev;
            if (diff > 2.0 * Math.PI || diff < -2.0 * Math.PI)
            {
                int div = (int)(diff / (2.0 * Math.PI));
                next = next - div * 2.0 * Math.PI;
            }

            while (next - prev > Math.PI)
            {
                next -= 2.0 * Math.PI;
            }

            while (prev - next > Math.PI)
            {
                next += 2.0 * Math.PI;
            }

            return next;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double GetAngle(VectorValue vector)
        {
            // Atan2 already returns a value within [-π, π], so normalization here is only a guard.
            return NormalizeAngleRadian(Math.Atan2(vector.Imag, vector.Real));
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double GetAmplitude(VectorValue vector)
        {
            return Math.Sqrt(vector.Real * vector.Real + vector.Imag * vector.Imag);
        }

        /// <summary>
        /// Total vector error in percent, with left as the reference: |left - right| / |left| *
        /// 100. For example, left (1,0) and right (0.99,0.01) give about 1.414. A zero-amplitude
        /// reference returns 0 instead of dividing by zero.
        /// </summary>
        public double GetTVEDelta(VectorValue left, VectorValue right)
        {
            var leftAmplitude = Math.Sqrt(left.Real * left.Real + left.Imag * left.Imag);
            if (leftAmplitude == 0.0)
            {
                return 0.0;
            }

            float realDiff = left.Real - right.Real;
            float imagDiff = left.Imag - right.Imag;

            return Math.Sqrt(realDiff * realDiff + imagDiff * imagDiff) / leftAmplitude * 100.0;
        }
        
        /// <summary>
        /// This difference is signed and is positive when left has the larger magnitude.
        /// </summary>
        public double GetAmplitudeDelta(VectorValue left, VectorValue right)
        {
            var leftAmplitude = Math.Sqrt(left.Real * left.Real + left.Imag * left.Imag);
            var rightAmplitude = Math.Sqrt(right.Real * right.Real + right.Imag * right.Imag);
            return leftAmplitude - rightAmplitude;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double GetAbsDeltaError(double actual, double expected)
        {
            return Math.Abs(actual - expected);
        }

        /// <summary>
        /// The constant converts radians to degrees. The result is right minus left, wrapped into
        /// [-180, 180], so left 170° and right -170° give 20, not -340.
        /// </summary>
        public double GetAngleDelta(VectorValue left, VectorValue right)
        {
            var leftAngle = Math.Atan2(left.Imag, left.Real) * 57.29577951308232;
            var rightAngle = Math.Atan2(right.Imag, right.Real) * 57.29577951308232;
            return NormalizeAngle(rightAngle - leftAngle);
        }

        /// <summary>
        /// Returns a wrapped absolute difference in [0, 180]. For example, actual 179 and expected
        /// -179 give 358, which wraps to -2 and returns 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double GetAngleDeltaError(double actual, double expected)
        {
            // Calculate delta in degrees
            var delta = actual - expected;

            // Normalize delta - move to range (-180..180)
            return Math.Abs(NormalizeAngle(delta));
        }

        /// <summary>
        /// Adds the phase advance rate to the nominal frequency. For example, a 0.0628 rad advance
        /// over 20 ms is 3.14 rad/s, or about 0.5 Hz, so a 50 Hz grid gives about 50.5. A zero time
        /// delta gives an infinite or NaN result.
        /// </summary>
        public double GetFrequency(VectorValue current, VectorValue previous, DateTime currentTimestamp, DateTime previousTimestamp, double gridFrequency)
        {
            var timeDelta = (currentTimestamp - previousTimestamp).TotalSeconds;
            var actualOmega = Math.Atan2(current.Imag, current.Real);
            var previousOmega = Math.Atan2(previous.Imag, previous.Real);
            // Wrapping keeps a step across the ±π cut from looking like a jump of almost 2π.
            var diff = NormalizeAngleRadian(actualOmega - previousOmega);
            
            var phaseShift = diff / timeDelta;

            // λ = phaseshift / (2π) + f0 [Hz]
            return phaseShift / (2.0 * Math.PI) + gridFrequency;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double RadianToDegrees(double value)
        {
            return value * (180.0 / Math.PI);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double DegreesToRadian(double value)
        {
            return value * (Math.PI / 180.0);
        }

        /// <summary>
        /// Takes a single-bin DFT at the fundamental over each window. If a window spans whole
        /// periods, a sine of peak A gives magnitude A/√2 after the √2/windowSize scaling, which is
        /// its RMS value.
        /// </summary>
        public static IEnumerable<Complex> CalculatePhasors(IEnumerable<double> points, int samplesPerPeriod, int windowSize, bool resultIndicesMustMatchInput = false)
        {
            var offset = windowSize / 2; //also the number of missing results on each side of the results list
            // Radians per sample at the fundamental; for example, 32 samples per period gives
            // about 0.196.
            var freqFact = 2 * Math.PI / samplesPerPeriod;
            var fftWinFact = Math.Sqrt(2) / windowSize;

            // Padding with NaN keeps result k aligned with input k; windowSize/2 leading plus
            // windowSize - 1 - windowSize/2 trailing entries make up the windowSize - 1 samples
            // that no full window covers.
            if (resultIndicesMustMatchInput)
                for (var i = 0; i < windowSize / 2; i++)
                    yield return new Complex(double.NaN, double.NaN);

            foreach (var window in points.SlidingWindowList(windowSize))
            {
                var Xr = 0.0;
                var Xi = 0.0;
                for (var i = 0; i < window.Length; i++)
                {
                    var w = window[i];
                    // Shifting each index by offset adds the same rotation of offset·freqFact
                    // radians to every phasor. Subtracting the sine term applies e^(-jθ).
                    Xr += w * Math.Cos((i + offset) * freqFact);
                    Xi -= w * Math.Sin((i + offset) * freqFact);
                }
                Xr = Xr * fftWinFact;
                Xi = Xi * fftWinFact;

                yield return new Complex(Xr, Xi);
            }

            if (resultIndicesMustMatchInput)
                for (var i = 0; i < windowSize - 1 - windowSize / 2; i++)
                    yield return new Complex(double.NaN, double.NaN);
        }
    }
}
