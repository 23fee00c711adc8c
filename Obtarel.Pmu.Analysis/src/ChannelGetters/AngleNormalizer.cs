/*
 * Adjusts one stream of angles in the AngleAdjustment mode chosen at construction, using
 * PhasorCalculator. In Unwrap mode it remembers its last output, so each instance expects one
 * channel's samples in time order.
 */
using System.Diagnostics;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Normalizes or unwraps angles
    /// </summary>
    class AngleNormalizer
    {
        private readonly AngleAdjustment _angleAdjustment;
        private double? _previousValue = null;

        public AngleNormalizer(AngleAdjustment adjustment)
        {
            this._angleAdjustment = adjustment;
        }

        public double Process(double angle)
        {
            // Non-finite input gives NaN and leaves the stored previous value unchanged, so the
            // next valid angle is unwrapped against the last valid one.
            if (angle.IsNaNOrInfinite())
                return double.NaN;

            // Any AngleAdjustment value other than Unwrap and Normalize falls through, and the
            // angle is returned unchanged.
            switch (_angleAdjustment)
            {
                case AngleAdjustment.Unwrap:
                    if (_previousValue == null)
                    {
                        angle = PhasorCalculator.NormalizeAngle(angle);
                    }
                    else
                    {
                        angle = PhasorCalculator.UnwrapAngle(_previousValue.Value, angle);
                    }
                    _previousValue = angle;
                    break;

                case AngleAdjustment.Normalize:
                    angle = PhasorCalculator.NormalizeAngle(angle);
                    break;
            }

            return angle;
        }
    }
}
