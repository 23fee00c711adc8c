/*
 * Adds a value read from the measurement to one read from the reference measurement; a missing
 * reference measurement gives NaN.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	class ScalarSumGetter : BaseRelativeGetter
	{
		public ScalarSumGetter(ISimpleValueGetter getter, ISimpleValueGetter refGetter, int arrayIndex)
			: base(getter, refGetter, arrayIndex)
		{
		}

		public override double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
		{
			if (relMeasurement == null) {
				return double.NaN;
			}

			return _getter.GetValue(measurement) + _refGetter.GetValue(relMeasurement);
		}

		/// <summary>
		/// Renders both getters and the target index, for example Rel(a + b)-&gt;[3].
		/// </summary>
		public override string ToString()
		{
			return string.Format("Rel({0} + {1})->[{2}]", _getter, _refGetter, _targetIndex);
		}
	}
}
