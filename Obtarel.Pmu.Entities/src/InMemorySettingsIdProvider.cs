/*
 * Hands out ids for estimation settings in creation order starting at 1, kept only in memory, and
 * looks them up in both directions with FindById and GetId.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A simple settings Id provider
    /// </summary>
    [Serializable]
    public class InMemorySettingsIdProvider : IEstimationSettId
    {
        readonly ConcurrentDictionary<EstimationSettings, long> _dict = new ConcurrentDictionary<EstimationSettings, long>();
        private readonly object _createLock = new object();
        
        private long _lastId = 0;

        public EstimationSettings FindById(long id)
        {
            // Scans every entry in turn; an unknown id gives the Key of the default pair.
            return _dict.FirstOrDefault(kvp => kvp.Value == id).Key;
        }

        public long? GetId(EstimationSettings settings)
        {
            long id;
            return _dict.TryGetValue(settings, out id) ? id : (long?)null;
        }

        /// <summary>
        /// Double-checked locking: the lock is taken only for settings that are new, and the second
        /// lookup inside it keeps concurrent callers from creating two ids for the same settings.
        /// </summary>
        public long GetOrCreateId(EstimationSettings settings)
        {
            long rv;
            if (!_dict.TryGetValue(settings, out rv))
            {
                lock (_createLock)
                {
                    if (!_dict.TryGetValue(settings, out rv))
                    {
                        rv = ++_lastId;
                        _dict[settings] = rv;
                    }
                }
            }
            return rv;
        }
    }
}
