/*
 * Builds a placeholder GPS location at coordinates 0, 0 for a PMU and logs it; nothing here adds
 * it to the session.
 */
using log4net;
using System;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class GpsLocationRepo : BaseRepo<GpsLocation>, IGpsLocationRepo
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(GpsLocationRepo));

		public GpsLocationRepo(NhSessionWrapper repo)
			: base(repo)
		{
		}
		public static GpsLocation CreateDefaultGpsLocation(int pmuId)
		{
			var pmuName = GetPmuNameString(pmuId);
			Log4NetExt.Debug(Log, pmuName, "Creating default GPS location");
			var description = $"Initial (first-connect) location for {pmuName}, taken at {TimeProvider.UtcNow:yy-MM-dd HH:mm:ss} UTC";
			return new GpsLocation($"AutoCreated_{pmuId}", description, 0.0, 0.0);
		}

		/// <summary>
		/// Pads the id to at least two digits: pmuId 7 gives "[Pmu07] " and 123 gives "[Pmu123] ",
		/// each with a trailing space.
		/// </summary>
		private static string GetPmuNameString(int pmuId) => $"[Pmu{pmuId:00}] ";
	}
}
