using Obtarel.Caching;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Estimated modes stored by key, with the ids of the estimation settings they were made with.
    /// </summary>
    public interface IModeCache : IStore<ModeCacheKey, ModeCacheData>, IEstimationSettId
    {
    }
}
