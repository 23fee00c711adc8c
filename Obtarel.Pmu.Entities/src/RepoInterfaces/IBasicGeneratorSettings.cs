/*
 * Generator inputs: the PMU ids, a reference PMU id, and whether voltage is per unit.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IBasicGeneratorSettings
	{
		IEnumerable<int> Pmus { get; }
		int RefPmu { get; }
		bool IsVoltagePerUnit { get; }
	}
}
