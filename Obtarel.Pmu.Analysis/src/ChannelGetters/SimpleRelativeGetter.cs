/*
 * Subtracts a value read from the reference measurement from one read from the measurement; a
 * missing reference measurement gives NaN.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	class SimpleRelativeGetter : BaseRelativeGetter
	{
		public SimpleRelativeGetter(ISimpleValueGetter getter, ISimpleValueGetter refGetter, int arrayIndex)
			: base(getter, refGetter, arrayIndex)
		{
		}

		public override double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
		{
			if (relMeasurement == null) {
				return double.NaN;
			}

			return _getter.GetValue(measurement) - _refGetter.GetValue(relMeasurement);
		}
	}
}
