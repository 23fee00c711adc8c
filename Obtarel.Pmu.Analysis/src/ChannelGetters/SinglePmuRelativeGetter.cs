/*
 * Subtracts two values read from the same measurement. The reference measurement is never read, so
 * it may be null.
 */
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	class SinglePmuRelativeGetter : BaseRelativeGetter
	{
		public SinglePmuRelativeGetter(ISimpleValueGetter getter, ISimpleValueGetter refGetter, int arrayIndex)
			: base(getter, refGetter, arrayIndex)
		{
		}

		public override double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
		{
			return _getter.GetValue(measurement) - _refGetter.GetValue(measurement);
		}
	}
}
