/*
 * Wraps another getter so its output is measured from the first finite value that getter produced,
 * which therefore reads as zero. The absolute wrapper also records each result with the
 * measurement's timestamp as LastValue. The relative wrapper applies the same offset to pairs of
 * measurements but keeps no last value. Each instance holds its own baseline, and no code here
 * resets it.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal class ZeroOffsetGetter : IGetterInfo
    {
        private readonly IGetterInfo _parent;
        /// <summary>
        /// Stays null until a finite value arrives.
        /// </summary>
        private double? _startValue;
        private TimestampedValue _last;

        public int TargetIndex
        {
            get { return _parent.TargetIndex; }
        }

        public TimestampedValue LastValue
        {
            get { return _last; }
        }

        public ZeroOffsetGetter(IGetterInfo parent)
        {
            _parent = parent;
        }

        public double GetValue(IMeasurement measurement)
        {
            double v = _parent.GetValue(measurement);
            // NaN and infinities pass through untouched, neither fixing the baseline nor updating
            // LastValue.
            if (v.IsNaNOrInfinite())
                return v;

            if (_startValue.HasValue == false)
                _startValue = v;

            // For example, parent values 50.1 then 50.3 return 0 then 0.2.
            double result = v - _startValue.Value;

            _last = new TimestampedValue(measurement.Timestamp, result);

            return result;
        }

        public override string ToString()
        {
            return String.Format("ZeroOffsetAbs({0})", _parent);
        }
    }

    internal class ZeroOffsetRelativeGetter : IRelativeGetterInfo
    {
        private readonly IRelativeGetterInfo _parent;
        private double? _startValue;

        public int TargetIndex
        {
            get { return _parent.TargetIndex; }
        }

        public ZeroOffsetRelativeGetter(IRelativeGetterInfo parent)
        {
            _parent = parent;
        }

        public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
        {
            double v = _parent.GetValue(measurement, relMeasurement);
            if (v.IsNaNOrInfinite())
                return v;

            if (_startValue.HasValue == false)
                _startValue = v;

            return v - _startValue.Value;
        }

        public override string ToString()
        {
            return String.Format("ZeroOffsetRel({0})", _parent);
        }
    }
}
