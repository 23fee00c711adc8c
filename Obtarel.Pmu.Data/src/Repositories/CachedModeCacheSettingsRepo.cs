/*
 * Maps estimation settings to their database ids through a process-wide ConcurrentDictionary, so
 * repeated lookups of equal settings skip the database. GetId only reads, GetOrCreateId inserts a
 * row when none exists, and FindById refreshes an entry from the database. A static lock
 * serialises database checks, row creation and deletion so two threads cannot both create the same
 * settings. Plain reads such as Find, FindAll and Count bypass the cache and open a short-lived
 * session on each call.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using log4net;
using NHibernate;
using NHibernate.Context;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class CachedModeCacheSettingsRepo : ICachedEstimationSettingsRepo
    {
        private static readonly TimedLock _createLock = new TimedLock(typeof(EstimationSettingsRepo));
        /// <summary>
        /// Static, so every instance shares it; lookups rely on EstimationSettings equality and
        /// hashing, and the values are database ids.
        /// </summary>
        private static readonly ConcurrentDictionary<EstimationSettings, long> _cache = new ConcurrentDictionary<EstimationSettings, long>();
        private readonly IRepoFactory _repoFactory;
        private readonly ShortLivedSessionHelper<IEstimationSettingsRepo, EstimationSettings>  _repoHelper;

        public CachedModeCacheSettingsRepo(IRepoFactory factory)
        {
            _repoFactory = factory;
            _repoHelper = new ShortLivedSessionHelper<IEstimationSettingsRepo, EstimationSettings>(_repoFactory);
        }

        #region IEstimationSettings

        public long? GetId(EstimationSettings key)
        {
            long id = 0;
            // Fast path that neither opens a session nor takes the lock.
            if (!_cache.TryGetValue(key, out id))
            {
                //not in cache, go to db
                using (var wrapper = _repoFactory.OpenSession())
                {
                    var session = wrapper.GetRepo<IEstimationSettingsRepo>();
                    long? dbId = null;
                    using (_createLock.Acquire(60000))
                    {

                        // Checked again under the lock because another thread may have filled the
                        // entry while this one waited.
                        if (!_cache.TryGetValue(key, out id))
                        {
                            dbId = session.GetId(key);
                        }
                        else
                        {
                            dbId = id;
                        }

                    }

                    //update cache
                    if (dbId != null) _cache[key] = id = dbId.Value;
                    else return null;
                }
            }

            // When neither the cache nor the database has the key, nothing is cached and null is
            // returned above.
            return id;
        }

        public long GetOrCreateId(EstimationSettings key)
        {
            long id = 0;
            if (_cache.TryGetValue(key, out id))
            {
                return id;
            }

            //not in cache, go to db            
            return _cache.GetOrAdd(key, _ =>
            {

                // GetOrAdd may run this factory on several threads at once for the same key but
                // stores only one result; an exception thrown here leaves the key uncached.
                using (var wrapper = _repoFactory.OpenSession())
                {
                    var session = wrapper.GetRepo<IEstimationSettingsRepo>();
                    long? dbid = session.GetId(key);

                    //need to create a new one -> add a lock, might be created by another thread in the meantime now
                    if (dbid == null)
                        using (_createLock.Acquire(60000))
                        {

                            // Queried again under the lock because another thread may have created
                            // the row between the first query and acquiring the lock, which would
                            // otherwise lead to a second row for the same settings.
                            dbid = session.GetId(key);

                            if (dbid == null)
                            {
                                session.Save(key);
                                // Save assigns the new row's id to key, and that id becomes the
                                // cached value.
                                dbid = key.Id;
                            }
                        }

                    return dbid.Value;
                }
            });
        }

        public EstimationSettings FindById(long id)
        {
            EstimationSettings setts;

            //even when found in cache we need to force loading from db to force NHibernate to figure out it doesn't actually need to load a different
            //(cached) object - otherwise we defeat the caching mechanism
            using (var wrapper = _repoFactory.OpenSession())
            {
                var session = wrapper.GetRepo<IEstimationSettingsRepo>();
                setts = session.FindById(id);
                if(setts is not null)
                    _cache[setts] = setts.Id;
            }

            // An id the database does not have returns null; a cached entry for it stays cached.
            return setts;
        }

        #endregion

        public EstimationSettings Find(object id)
        {
            return _repoHelper.Find(id);
        }

        public IEnumerable<EstimationSettings> FindAll()
        {
            return _repoHelper.FindAll();
        }


        public EstimationSettings FirstOrDefault()
        {
            return _repoHelper.FirstOrDefault();
        }

        public EstimationSettings LastOrDefault()
        {
            return _repoHelper.LastOrDefault();
        }

        public ResultPage<EstimationSettings> GetPage(int start, int count)
        {
            return _repoHelper.GetPage(start, count);
        }

        public ResultPage<EstimationSettings> GetPageSorted(int start, int count, string prop, bool desc = false)
        {
            return _repoHelper.GetPageSorted(start, count, prop, desc);
        }

        public int Count()
        {
            return _repoHelper.Count();
        }

        public void Save(EstimationSettings item)
        {
            // The entry is written with item.Id as it stands after the repository call has assigned
            // it.
            _repoHelper.Save(item);
            _cache[item] = item.Id;
        }

        public void SaveOrUpdate(EstimationSettings item)
        {
            _repoHelper.SaveOrUpdate(item);
            _cache[item] = item.Id;
        }

        public void SaveMultiple(IEnumerable<EstimationSettings> items)
        {
            _repoHelper.SaveMultiple(items);
            foreach (var mode in items)
            { 
                _cache[mode] = mode.Id; 
            }
        }

        public void Update(EstimationSettings item)
        {
            _cache[item] = item.Id;
            _repoHelper.Update(item);
        }

        public void UpdateMultiple(IEnumerable<EstimationSettings> items)
        {
            foreach (var mode in items)
            {
                _cache[mode] = mode.Id;
            }
            _repoHelper.UpdateMultiple(items);
        }

        public void Delete(EstimationSettings item)
        {
            // Removal and deletion happen under the same lock that GetId and GetOrCreateId hold
            // while checking or creating rows, so those checks cannot run between the cache
            // removal and the database delete.
            using (_createLock.Acquire(60000))
            {
                _cache.TryRemove(item, out _);
                _repoHelper.Delete(item);
            }
           
        }

        public System.Linq.IQueryable<EstimationSettings> Query()
        {
            throw new System.NotImplementedException();
        }
    }
}
