using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Base class for analog getters
    /// </summary>
    class BaseGetter: IGetterInfo
    {
        private readonly ISimpleValueGetter _getter;
        private readonly int _targetIndex;
        /// <summary>
        /// This holds the value from the most recent GetValue call. It stays default until the
        /// first call.
        /// </summary>
        private TimestampedValue _last;

        public int TargetIndex => _targetIndex;

        /// <summary>
        /// Gets the last computed value
        /// </summary>
        public TimestampedValue LastValue => _last;

        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            // Every call goes to the underlying getter with no caching, so wrap the getter in
            // KeepLastValueGetter if repeated reads per timestamp cost too much.
            double value = _getter.GetValue(measurement);
            // LastValue is updated even when the value is NaN.
            _last = new TimestampedValue(measurement.Timestamp, value);
            return value;
        }

        public BaseGetter(ISimpleValueGetter getter, int arrayIndex)
        {
            this._getter = getter;
            this._targetIndex = arrayIndex;
        }

        public override string ToString()
        {
            return $"Abs({_getter})->[{_targetIndex}]";
        }
    }
}
