/*
 * Delegate that returns PMU measurements for a long time range and a set of PMU ids.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
	public delegate IEnumerable<IPmuMeasurement> MeasurementGetter(Range<long> timerange, IEnumerable<int> pmus);
}
