/*
 * Abstract base for getters that compute one value from a measurement and a reference measurement.
 * It holds both value getters and the result-array index, and subclasses combine them in GetValue.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Base class for analog getters
    /// </summary>
    abstract class BaseRelativeGetter: IRelativeGetterInfo
    {
        protected readonly ISimpleValueGetter _getter;
        protected readonly ISimpleValueGetter _refGetter;

        protected readonly int _targetIndex;

        public int TargetIndex => _targetIndex;

        public BaseRelativeGetter(ISimpleValueGetter getter, ISimpleValueGetter refGetter, int arrayIndex)
        {
            this._getter = getter;
            this._refGetter = refGetter;
            this._targetIndex = arrayIndex;
        }

        public abstract double GetValue(IMeasurement measurement, IMeasurement relMeasurement);

        public override string ToString()
        {
            // Gives a readable description of the getter chain by nesting the inner getters' own
            // ToString output.
            return $"Rel({_getter}/ref:{_refGetter})->[{_targetIndex}]";
        }
    }
}
