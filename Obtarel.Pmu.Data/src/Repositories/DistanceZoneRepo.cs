/*
 * Loads the distance zones that belong to one power line through the base repository's session.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class DistanceZoneRepo : BaseRepo<DistanceZone>, IDistanceZoneRepo
    {
        public DistanceZoneRepo(NhSessionWrapper nh)
            : base(nh)
        {
        }

        public List<DistanceZone> GetAllForPowerline(long lineId)
        {
            // ToList runs the query at once, giving an empty list when the line has no zones.
            return this.Session.Query<DistanceZone>().Where(dz => dz.LineId == lineId).ToList();
        }
    }
}
