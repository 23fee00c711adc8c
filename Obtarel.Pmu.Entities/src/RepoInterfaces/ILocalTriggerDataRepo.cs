/*
 * Local trigger data repository that returns the LocalTriggerData for a PMU id.
 */
using log4net;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface ILocalTriggerDataRepo : IRepo<LocalTriggerData>
	{
		LocalTriggerData GetTriggerForPmu(int pmuId);
	}
}
