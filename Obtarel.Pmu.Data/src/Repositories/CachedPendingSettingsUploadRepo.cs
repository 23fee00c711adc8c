/*
 * Keeps a per-PMU cache of pending settings uploads in front of a database repo that is reached
 * through a session helper on every call. GetPendingSettingsForPmu and Find read through the cache
 * and load one PMU's entry on a miss. Count, GetPage, GetPageSorted and FindAll always go to the
 * database, while Query, FirstOrDefault and LastOrDefault see only cached entries. Apart from
 * DeletePendingSettingsForPmu, writes go to the database first. OnDataChanged then drops that
 * PMU's entry and raises DeviceCacheInvalidated, followed by DatabaseModified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using Obtarel.Diagnostics;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class CachedPendingSettingsUploadRepo : ICachedPendingPmuSettingUploadRepo
    {
        /// <summary>
        /// Both events carry the PMU id; DeviceCacheInvalidated fires whenever InvalidateCache
        /// runs, DatabaseModified after a write here or a direct call to OnDatabaseModified.
        /// </summary>
        public event Action<int> DeviceCacheInvalidated;
        public event Action<int> DatabaseModified;

        readonly IProfiler Profile = Obtarel.Diagnostics.Profiler.GetProfiler(typeof(CachedPendingSettingsUploadRepo));

        /// <summary>
        /// Wrapping the settings lets a PMU with no pending upload be cached as a wrapper holding
        /// null, so a null wrapper still means "not cached" and the database is not asked again on
        /// each read.
        /// </summary>
        private class SettingsCache
        {
            private readonly PendingPmuSettingUpload _pendingSettings;
            public PendingPmuSettingUpload PendingSettings { get { return _pendingSettings; } }

            public SettingsCache(PendingPmuSettingUpload settings)
            {
                _pendingSettings = settings;
            }
        }

        private readonly IRepoFactory _repoFactory;
        private readonly Collections.Cache<int, SettingsCache> _requestsByPmuId =
            new Collections.Cache<int, SettingsCache>();
        /// <summary>
        /// Runs each repo call within a session obtained from the factory.
        /// </summary>
        private readonly ShortLivedSessionHelper<IPendingPmuSettingUploadRepo, PendingPmuSettingUpload> _repoHelper;

        public CachedPendingSettingsUploadRepo(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
            _repoHelper = new ShortLivedSessionHelper<IPendingPmuSettingUploadRepo, PendingPmuSettingUpload>(_repoFactory);
        }

        public int Count()
        {
            // Counts rows in the database, not cached entries.
            return _repoHelper.GetWithinSession
                (p => p.Count());
        }

        public ResultPage<PendingPmuSettingUpload> GetPage(int start, int count)
        {
            return _repoHelper.GetWithinSession(r => r.GetPage(start, count));
        }

        public ResultPage<PendingPmuSettingUpload> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
        {
            return _repoHelper.GetWithinSession(r => r.GetPageSorted(start, count, sortProperty, descending));
        }

        public PendingPmuSettingUpload Find(object id)
        {
            // Only a boxed Int32 passes: a long such as 5L fails the is-int test and throws, as
            // does null.
            if (id == null || !(id is int))
                throw new ArgumentException("Id must be an Int32");
            return GetPendingSettingsForPmu((int)id);
        }

        public System.Collections.Generic.IEnumerable<PendingPmuSettingUpload> FindAll()
        {
            return _repoHelper.GetWithinSession
                (r => r.FindAll());
        }

        public PendingPmuSettingUpload FirstOrDefault()
        {
            // Reads only cached entries, so it returns null when nothing is cached or when the
            // entry found holds no pending upload.
            return _requestsByPmuId.FirstOrDefault()?.PendingSettings;
        }

        private SettingsCache LoadPendingSettingsForPmu(int pmuId)
        {
            // A null result is still wrapped, caching the fact that this PMU has nothing pending.
            PendingPmuSettingUpload settings = _repoHelper.GetWithinSession
                (r => r.GetPendingSettingsForPmu(pmuId));
            return new SettingsCache(settings);
        }

        public PendingPmuSettingUpload GetPendingSettingsForPmu(int pmuId)
        {
            using (Profile.Step("GetLastMeasurementGroupForDevice"))
            {
                SettingsCache cache = _requestsByPmuId.GetOrDefault(pmuId);
                // A null wrapper means the id is not cached; a cached wrapper whose settings are
                // null is returned as is, without a reload.
                if (cache == null)
                    cache = _requestsByPmuId.GetOrAdd
                        (pmuId,
                        LoadPendingSettingsForPmu,
                        TimeSpan.FromMinutes(5),
                        Cache.NeverExpires,
                        null,
                        g => false);
                return cache.PendingSettings;
            }
        }

        public void SetPendingSettingsForPmu(int pmuId, PendingPmuSettingUpload settings)
        {
            // The new value is cached once the database write has not thrown, and OnDataChanged
            // then removes it, so the next read reloads from the database.
            _repoHelper.DoWithinSession(r => r.SetPendingSettingsForPmu(pmuId, settings));
            var cache = new SettingsCache(settings);
            _requestsByPmuId[pmuId] = new Collections.Cache<int, SettingsCache>.CacheItem
                (TimeSpan.FromMinutes(5),
                Cache.NeverExpires,
                cache);
            OnDataChanged(pmuId);
        }

        public void DeletePendingSettingsForPmu(int pmuId)
        {
            // Caches an empty entry before the delete; OnDataChanged removes it afterwards. If the
            // database delete throws, the empty entry stays, so reads report nothing pending for
            // this PMU until the entry is evicted or invalidated.
            var cache = new SettingsCache(null);
            _requestsByPmuId[pmuId] = new Collections.Cache<int, SettingsCache>.CacheItem
                (TimeSpan.FromMinutes(5),
                Cache.NeverExpires,
                cache);
            _repoHelper.DoWithinSession(r => r.DeletePendingSettingsForPmu(pmuId));
            OnDataChanged(pmuId);
        }

        public IQueryable<PendingPmuSettingUpload> Query()
        {
            // Snapshot of cached entries only; an element is null for each PMU cached as having
            // nothing pending.
            return _requestsByPmuId.Values.Select(g => g.PendingSettings).AsQueryable();
        }

        public PendingPmuSettingUpload LastOrDefault()
        {
            return _requestsByPmuId.LastOrDefault()?.PendingSettings;
        }

        public void Save(PendingPmuSettingUpload item)
        {
            // Write first, invalidate after: if the write throws, the cache and events are left
            // untouched.
            _repoHelper.DoWithinSession(r => r.Save(item));
            OnDataChanged(item.PmuId);
        }

        public void SaveOrUpdate(PendingPmuSettingUpload item)
        {
            _repoHelper.DoWithinSession(r => r.SaveOrUpdate(item));
            OnDataChanged(item.PmuId);
        }

        public void SaveMultiple(IEnumerable<PendingPmuSettingUpload> items)
        {
            _repoHelper.DoWithinSession(r => r.SaveMultiple(items));
            // The sequence is enumerated a second time here, and a PMU id that occurs twice raises
            // both events twice.
            foreach (var change in items)
                OnDataChanged(change.PmuId);
        }

        public void UpdateMultiple(IEnumerable<PendingPmuSettingUpload> items)
        {
            _repoHelper.DoWithinSession(r => r.UpdateMultiple(items));
            foreach (var change in items)
                OnDataChanged(change.PmuId);
        }

        public void Delete(PendingPmuSettingUpload item)
        {
            _repoHelper.DoWithinSession(r => r.Delete(item));
            OnDataChanged(item.PmuId);
        }

        public void Update(PendingPmuSettingUpload item)
        {
            _repoHelper.DoWithinSession(r => r.Update(item));
            OnDataChanged(item.PmuId);
        }

        // These two are needed to keep the cache up to date when underlying NH repos finish saving things.
        private void OnDataChanged(int pmuId)
        {
            // Removal comes before the events, so a handler that reads this PMU triggers a fresh
            // load rather than seeing the old entry.
            InvalidateCache(pmuId);
            OnDatabaseModified(pmuId);
        }

        public void InvalidateCache(int pmuId)
        {
            // Public, so a caller can drop an entry without writing; called that way, only
            // DeviceCacheInvalidated is raised.
            _requestsByPmuId.Remove(pmuId);
            OnDeviceCacheInvalidated(pmuId);
        }

        public void OnDeviceCacheInvalidated(int pmuId)
        {
            DeviceCacheInvalidated?.Invoke(pmuId);
        }

        public void OnDatabaseModified(int pmuId)
        {
            DatabaseModified?.Invoke(pmuId);
        }
    }
}
