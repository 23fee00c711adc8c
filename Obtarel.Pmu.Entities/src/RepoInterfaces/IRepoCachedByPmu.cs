/*
 * Declares invalidation of the cache for one device, and two events that each carry an int device
 * id: one for cache invalidation and one for database changes.
 */
using System;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IRepoCachedByPmu
    {
        event Action<int> DeviceCacheInvalidated;
        event Action<int> DatabaseModified;

        void InvalidateCache(int pmuId);
    }
}
