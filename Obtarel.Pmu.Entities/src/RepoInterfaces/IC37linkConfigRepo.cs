/*
 * Lists enabled links, finds a link by Alvedex PMU id (optionally enabled only, default false) or
 * by stream PMU id, and sets a link by Alvedex PMU id.
 */
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	/// <summary>
	/// Конфигурация на C37 линк между 2 PMU-та
	/// </summary>
	public interface IC37linkConfigRepo : IRepo<C37linkConfig>
	{
		IEnumerable<C37linkConfig> GetAllEnabledLinks();
		C37linkConfig GetByAlvedexPmuId(int pmuId, bool enabledOnly = false);
		C37linkConfig GetByStreamPmuId(int pmuId);
		void SetByAlvedexPmuId(int pmuId, C37linkConfig cfg);
	}
}
