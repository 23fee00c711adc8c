/*
 * Declares storage of mode cache blocks addressed by a ModeCacheKey, with get-or-create and
 * save-or-update by that key.
 */
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IModeCacheBlockRepo : IRepo<ModeCacheBlock>
    {
        ModeCacheBlock GetOrCreate(ModeCacheKey key);
        void SaveOrUpdate(ModeCacheKey key, ModeCacheBlock data);
    }
}
