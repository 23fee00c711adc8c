/*
 * Estimates a ratio of power to angular acceleration. Each call subtracts the first valid power
 * from the current power, reads an angle (relative to the reference when configured), unwraps it
 * and differentiates it twice. Optional Bessel filters smooth both quantities. After a 20-sample
 * learning phase, only accelerations above 1.2 times the learned maximum give power divided by
 * acceleration; all other cases return NaN.
 */
using System;
using System.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.Differential;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Inertia info calculator
    /// </summary>
    /// <remarks>
    ///     Equation 23 in the paper:
    ///     https://pdfs.semanticscholar.org/fa7a/64af45245b67fe2391f0c860e00e7fb690ed.pdf
    /// 
    /// </remarks>
    class InertiaRelativeGetterInfo : BaseRelativeGetter, IRelativeGetterInfo
    {
        /// <summary>
        /// Power offset 
        /// </summary>
        private double? _powerZeroOffset = null;

        /// <summary>
        /// Angle normalizer
        /// </summary>
        private readonly AngleNormalizer _angleNormalizer;

        /// <summary>
        /// Indicates that angle is relative
        /// </summary>
        private readonly bool _isAngleRelative;

        /// <summary>
        /// Angle getter
        /// </summary>
        private readonly ISimpleValueGetter _angleGetter;

        /// <summary>
        /// Ref angle getter
        /// </summary>
        private readonly ISimpleValueGetter _refAngleGetter;

        /// <summary>
        /// Alpha bessel filter
        /// </summary>
        private readonly BesselValueFilter _alphaFilter;

        /// <summary>
        /// Pfilter
        /// </summary>
        private readonly BesselValueFilter _pFilter;

        // Differentiators for that
        private readonly SimpleDerivator _d_dt = new SimpleDerivator();
        private readonly SimpleDerivator _d2_dt2 = new SimpleDerivator();

        // Threshold "learning mode" logic, 20 cycles of operation
        private int _alphaThresholdEstimationCounter = 0;
        private double _maxAlpha = 0;

        public InertiaRelativeGetterInfo(ISimpleValueGetter getter, ISimpleValueGetter refGetter, int arrayIndex, bool isAngleRelative, bool useBesselFilter)
            : base(getter, refGetter, arrayIndex)
        {
            this._isAngleRelative = isAngleRelative;
            this._angleNormalizer = new AngleNormalizer(AngleAdjustment.Unwrap);
            this._angleGetter = new BaseGetter(refGetter, arrayIndex);
            if (this._isAngleRelative)
            {
                this._refAngleGetter = new BaseGetter(refGetter, arrayIndex);
            }

            // Both filters are created together, so testing _alphaFilter alone later is enough.
            // The acceleration filter starts from 0, and the power filter seeds itself from its
            // first inputs.
            if (useBesselFilter)
            {
                this._alphaFilter = new BesselValueFilter(0.0);
                this._pFilter = new BesselValueFilter(null);
            }
        }

        public override double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
        {
            double pValue = _getter.GetValue(measurement);
            if (pValue.IsNaNOrInfinite())
                return double.NaN;

            // The first finite power becomes the fixed zero reference. If it is 100 and a later
            // value is 103, then 3 is used.
            if (_powerZeroOffset == null)
                _powerZeroOffset = pValue;

            pValue = pValue - _powerZeroOffset.Value;

            double angle = _angleGetter.GetValue(measurement);
            if (angle.IsNaNOrInfinite()) 
                return double.NaN;

            // _refAngleGetter exists only when the angle is relative, so when it is null the angle
            // is used as read.
            if (_refAngleGetter != null)
            {
                var refAngle = _refAngleGetter.GetValue(relMeasurement);
                if (refAngle.IsNaNOrInfinite()) 
                    return double.NaN;

                angle = PhasorCalculator.NormalizeAngle(angle - refAngle);
            }

            angle = _angleNormalizer.Process(angle);
            // The first derivator's output feeds the second, both with the same timestamp. Early
            // returns above skip both, so samples with NaN power or angle never reach them.
            angle = _d2_dt2.GetDiff(_d_dt.GetDiff(angle, measurement.Timestamp), measurement.Timestamp);
            if (angle.IsNaNOrInfinite()) 
                return double.NaN;


            if (_alphaFilter != null)
            {
                // Both filters are fed before either result is checked, which keeps their
                // histories in step. Each returns NaN for its first three readings.
                angle = _alphaFilter.Filter(angle);
                pValue = _pFilter.Filter(pValue);

                if (angle.IsNaNOrInfinite())
                    return double.NaN;

                if (pValue.IsNaNOrInfinite())
                    return double.NaN;
            }

            // Optimization - restrict trigger on threshold
            if (_alphaThresholdEstimationCounter++ < 20)
            {
                // Counts 0 to 19 only learn. The counter advances only on samples that get this
                // far, so twenty valid accelerations are needed.
                _maxAlpha = Math.Max(_maxAlpha, Math.Abs(angle));
                return double.NaN;
            }

            // If the learned maximum is 0.5, accelerations up to 0.6 in magnitude give NaN. An
            // acceleration of 0 always gives NaN here, so the division below never has a zero
            // divisor.
            if (Math.Abs(angle) <= 1.2*_maxAlpha)
                return double.NaN;

            return pValue/angle;
        }
    }
}
