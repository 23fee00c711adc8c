/*
 * Serves C37 link settings from an in-memory dictionary keyed by AlvedexPmuId, loaded from the
 * database on first read and dropped after every write. Each write passes through
 * ShortLivedSessionHelper, then clears the cache so the next read reloads everything, then raises
 * DatabaseModified once per affected id. Listeners therefore hear about a change only after it is
 * persisted and the stale snapshot is gone.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class CachedC37LinkConfigRepo : ICachedC37LinkConfigRepo
    {
        private readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Null means not loaded; the LinkCache property fills it lazily and InvalidateCache resets
        /// it.
        /// </summary>
        private Dictionary<int, C37linkConfig> _cache;
        private readonly ShortLivedSessionHelper<IC37linkConfigRepo, C37linkConfig> _repoHelper;

        public CachedC37LinkConfigRepo(IRepoFactory repofactory)
        {
            _repoFactory = repofactory;
            _repoHelper = new ShortLivedSessionHelper<IC37linkConfigRepo, C37linkConfig>(repofactory);
        }

        public void InvalidateCache()
        {
            _cache = null;
        }

        private Dictionary<int, C37linkConfig> LoadCache()
        {
            // Reads every row in one session; ToDictionary throws if two rows share a
            // AlvedexPmuId, so that id must be unique for loading to succeed.
            var links = _repoFactory.WithinSession<IC37linkConfigRepo, List<C37linkConfig>>(r => r.FindAll().ToList());

            //convert list to dictionary
            return links.ToDictionary(c => c.AlvedexPmuId);
        }

        /// <summary>
        /// Each reload builds a new dictionary, so collections handed out earlier by FindAll or
        /// Query keep showing the old snapshot.
        /// </summary>
        private Dictionary<int, C37linkConfig> LinkCache => _cache ?? (_cache = LoadCache());

        public int Count()
        {
            return LinkCache.Count;
        }

        public void Delete(C37linkConfig item)
        {
            _repoHelper.Delete(item);
            InvalidateCache();
            OnDataChanged(item.AlvedexPmuId);
        }

        public C37linkConfig Find(object id)
        {
            // The id must be a boxed int; any other type throws InvalidCastException before the
            // cache is touched.
            var alvedexid = (int)id;
            return LinkCache.GetOrDefault(alvedexid);
        }

        public IEnumerable<C37linkConfig> FindAll()
        {
            return LinkCache.Values;
        }

        public C37linkConfig FirstOrDefault()
        {
            // On an empty cache FirstOrDefault yields a default pair whose Value is null, so the
            // method returns null.
            return LinkCache?.FirstOrDefault().Value;
        }


        public IEnumerable<C37linkConfig> GetAllEnabledLinks()
        {
            return FindAll().Where(c => c.IsEnabled);
        }

        public C37linkConfig GetByStreamPmuId(int pmuId)
        {
            return FindAll().FirstOrDefault(i => i.StreamPmuId == pmuId);
        }

        public C37linkConfig GetByAlvedexPmuId(int pmuId, bool enabledOnly = false)
        {
            var cfg = LinkCache.GetOrDefault(pmuId);
            // Returns null both for an unknown id and, when enabledOnly is set, for a link that
            // exists but is disabled.
            if (enabledOnly && cfg?.IsEnabled != true) return null;

            return cfg;
        }


        public ResultPage<C37linkConfig> GetPage(int start, int count)
        {
            throw new System.NotImplementedException();
        }

        public ResultPage<C37linkConfig> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
        {
            throw new System.NotImplementedException();
        }

        public C37linkConfig LastOrDefault()
        {
            return FindAll().LastOrDefault();
        }

        public void Save(C37linkConfig item)
        {
            _repoHelper.Save(item);
            InvalidateCache();
            OnDataChanged(item.AlvedexPmuId);
        }

        public void SaveOrUpdate(C37linkConfig item)
        {
            _repoHelper.SaveOrUpdate(item);
            InvalidateCache();
            OnDataChanged(item.AlvedexPmuId);
        }

        public void SaveMultiple(IEnumerable<C37linkConfig> items)
        {
            _repoHelper.SaveMultiple(items);
            InvalidateCache();
            // One notification per distinct AlvedexPmuId, so two items for the same PMU raise
            // DatabaseModified once; items is enumerated again here after saving.
            foreach (var cfg in items.Distinct(x => x.AlvedexPmuId))
            {
                OnDataChanged(cfg.AlvedexPmuId);
            }
        }

        public void SetByAlvedexPmuId(int pmuId, C37linkConfig cfg)
        {
            _repoHelper.DoWithinSession(r => r.SetByAlvedexPmuId(pmuId, cfg));
            InvalidateCache();
            OnDataChanged(pmuId);
        }

        public void Update(C37linkConfig item)
        {
            _repoHelper.Update(item);
            InvalidateCache();
            OnDataChanged(item.AlvedexPmuId);
        }

        public void UpdateMultiple(IEnumerable<C37linkConfig> items)
        {
            _repoHelper.UpdateMultiple(items);
            InvalidateCache();
            foreach (var cfg in items.Distinct(x => x.AlvedexPmuId))
            {
                OnDataChanged(cfg.AlvedexPmuId);
            }
        }

        public System.Linq.IQueryable<C37linkConfig> Query()
        {
            return LinkCache.Values.AsQueryable();
        }

        public event System.Action<int> DeviceCacheInvalidated;
        public event System.Action<int> DatabaseModified;

        private void OnDataChanged(int pmuId)
        {
            DatabaseModified?.Invoke(pmuId);
        }

        /// <summary>
        /// Clears the whole cache, not just this id, but raises DeviceCacheInvalidated only for
        /// pmuId and neither touches the database nor raises DatabaseModified.
        /// </summary>
        public void InvalidateCache(int pmuId)
        {
            InvalidateCache();
            DeviceCacheInvalidated?.Invoke(pmuId);
        }
    }
}
