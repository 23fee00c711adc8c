/*
 * Specialises a write-behind cache for ModeCacheData keyed by ModeCacheKey, filling in default
 * flush settings when none are given. Its three id methods forward every estimation-settings id
 * lookup to an injected IEstimationSettId. Two subclasses expose lazily created shared instances,
 * one wired to an in-memory persister and id provider and the other to disk ones. Their
 * constructors are internal, so Instance is how other assemblies reach them.
 */
using System;
using System.Data.SqlClient;
using Obtarel.Caching;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities.RepoInterfaces;
using log4net;

namespace Obtarel.Pmu.Entities
{
    public class WriteBehindModeCache : WriteBehindCache<ModeCacheKey, ModeCacheData>, IModeCache, IEstimationSettId
    {
        private readonly IEstimationSettId _settIdGetter;

        public static BlockCacheSettings GetDefaultModeCacheSettings()
        {
            // Returns a new settings object on each call: read and write capacities of 1024,
            // SecondsBetweenFlushes of 60, MaxSecondsBetweenFlushes of 120 and a 30-second wait
            // after the last write.
            return new BlockCacheSettings
            {
                ReadCacheCapacity = 1024,
                WriteCacheCapacity = 1024,
                MaxSecondsBetweenFlushes = 2 * 60,
                SecondsBetweenFlushes = 60,
                SecondsToWaitAfterLastWriteBeforeFlushing = 30
            };
        }

        public WriteBehindModeCache(IPersister<ModeCacheKey, ModeCacheData> persister, IEstimationSettId settIdGetter, BlockCacheSettings settings = null) : base(persister, settings ?? GetDefaultModeCacheSettings())
        {
            // The getter is stored as given. The three id methods below call it directly and do
            // not touch the cached ModeCacheData.
            _settIdGetter = settIdGetter;
        }

        // read
        public long? GetId(EstimationSettings settings)
        {
            return _settIdGetter.GetId(settings);
        }

        // write
        public long GetOrCreateId(EstimationSettings settings)
        {
            return _settIdGetter.GetOrCreateId(settings);
        }

        // read
        public EstimationSettings FindById(long id)
        {
            return _settIdGetter.FindById(id);
        }
    }


    public class InMemoryModeCache : WriteBehindModeCache
    {
        public static InMemoryModeCache Instance { get { return _instance.Value; } }


        internal InMemoryModeCache(IPersister<ModeCacheKey, ModeCacheData> persister, IEstimationSettId settIdGetter, BlockCacheSettings settings = null) 
            : base(persister, settIdGetter, settings ?? GetDefaultModeCacheSettings())
        { }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory only once, even when several threads
        /// read Instance together, so all callers share one cache and one persister.
        /// </summary>
        private static readonly Lazy<InMemoryModeCache> _instance = new Lazy<InMemoryModeCache>(() => new InMemoryModeCache(new InMemoryModePersister(), new InMemorySettingsIdProvider()));
    }


    public class DiskModeCache : WriteBehindModeCache
    {
        public static DiskModeCache Instance { get { return _instance.Value; } }

        internal DiskModeCache(IPersister<ModeCacheKey, ModeCacheData> persister, IEstimationSettId settIdGetter, BlockCacheSettings settings = null)
            : base(persister, settIdGetter, settings ?? GetDefaultModeCacheSettings())
        { }

        private static readonly Lazy<DiskModeCache> _instance = new Lazy<DiskModeCache>(() =>  new DiskModeCache(new DiskModePersister(), new DiskSettingsIdProvider()));
    }
}
