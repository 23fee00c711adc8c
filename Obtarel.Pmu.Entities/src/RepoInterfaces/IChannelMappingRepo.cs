/*
 * Channel mapping repository with a list of mappings for one PMU id.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IChannelMappingRepo : IRepo<ChannelMapping>
	{
		List<ChannelMapping> GetMappingsForPmu(int pmuId);
	}
}
