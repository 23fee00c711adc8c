/*
 * Keeps mode cache data in a concurrent dictionary keyed by each entry's Id, under the same
 * persister contract as the disk version but without leaving the process.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obtarel.Caching;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
    public class InMemoryModePersister : IPersister<ModeCacheKey, ModeCacheData>
    {
        private readonly ConcurrentDictionary<ModeCacheKey, ModeCacheData> _dict = new ConcurrentDictionary<ModeCacheKey, ModeCacheData>();
        
        /// <summary>
        /// ConcurrentDictionary.Values returns a snapshot, so later saves do not change an
        /// enumeration already under way.
        /// </summary>
        public IEnumerable<ModeCacheData> Enumerate() => _dict.Values;
        
        /// <summary>
        /// Looks the key up with GetOrDefault; nothing is read from disk.
        /// </summary>
        public ModeCacheData Load(ModeCacheKey key)
        {
            return _dict.GetOrDefault(key);
        }

        /// <summary>
        /// Saving the same Id again replaces the earlier entry.
        /// </summary>
        private void Store(ModeCacheData data)
        {
            _dict[data.Id] = data;
        }

        public void Save(IEnumerable<BorrowedCacheItem<ModeCacheKey, ModeCacheData>> values)
        {
            foreach (BorrowedCacheItem<ModeCacheKey, ModeCacheData> borrowedCacheItem in values)
            {
                borrowedCacheItem.AtomicReadValue(Store);
            }
        }

        public void Save(BorrowedCacheItem<ModeCacheKey, ModeCacheData> value)
        {
            value.AtomicReadValue(Store);
        }

        public void Dispose()
        {
        }
    }
}
