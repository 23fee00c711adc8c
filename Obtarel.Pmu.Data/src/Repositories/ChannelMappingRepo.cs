/*
 * Loads the channel mappings of one PMU through the NHibernate session inherited from BaseRepo.
 */
using Obtarel.Extensions;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class ChannelMappingRepo : BaseRepo<ChannelMapping>, IChannelMappingRepo
    {
        public ChannelMappingRepo(NhSessionWrapper wrapper) : base(wrapper)
        {
        }

        /// <summary>
        /// The filter runs in the database; an unknown pmuId yields an empty list, never null.
        /// </summary>
        public List<ChannelMapping> GetMappingsForPmu(int pmuId)
        {
            return this.Session.Query<ChannelMapping>().Where(m=>m.PmuId == pmuId).ToList();
        }
    }
}
