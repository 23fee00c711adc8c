/*
 * Looks up a PMU's measurement setups by their DateCreated ticks. It can return the whole history
 * newest first, the newest setup, the setup in force at a given tick, or the setup that follows a
 * given one.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class MeasurementSetupRepo : BaseRepo<MeasurementSetup>, IMeasurementSetupRepo
	{
		public MeasurementSetupRepo(NhSessionWrapper sessionWrapper)
			: base(sessionWrapper)
		{
		}

		public IEnumerable<MeasurementSetup> GetAllSetupsForDevice(int pmuId)
			=> Session.Query<MeasurementSetup>().Where(g => g.PmuId == pmuId).OrderByDescending(g => g.DateCreated);

		public MeasurementSetup GetLastMeasurementSetupForDevice(int pmuId)
			=> Session.Query<MeasurementSetup>().Where(g => g.PmuId == pmuId).OrderByDescending(g => g.DateCreated).FirstOrDefault();

		public MeasurementSetup GetMeasurementSetupForTimestamp(int pmuId, long ticks)
			=> Session.Query<MeasurementSetup>().Where(g => g.PmuId == pmuId && g.DateCreated <= ticks).OrderByDescending(g => g.DateCreated).FirstOrDefault();

		public MeasurementSetup GetNextSetupForPmu(int pmuId, long ticksOfCurrentSetup)
			=> Session.Query<MeasurementSetup>().Where(g => g.PmuId == pmuId && g.DateCreated > ticksOfCurrentSetup).OrderBy(s => s.DateCreated).FirstOrDefault();
	}
}
