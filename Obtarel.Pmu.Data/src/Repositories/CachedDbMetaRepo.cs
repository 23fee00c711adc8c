/*
 * Keeps all database metadata rows in one snapshot indexed three ways: the full list, per database
 * name by meta key, and by the database name and key pair. The snapshot is built on first read
 * under a lock and discarded by every write. Writes persist while holding that same lock, so a
 * reload triggered meanwhile waits for the write and sees its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    
    internal class CachedDbMetaRepo : ICachedDbMetaRepo
    {
        private readonly IRepoFactory _repoFactory;
        private readonly ShortLivedSessionHelper<IDbMetaRepo, DbMeta> _repoHelper;
        /// <summary>
        /// Null until the first read; every write swaps it back to null with Interlocked.Exchange.
        /// </summary>
        private Cache _cache = null;
        private readonly object _lock = new object();


        /// <summary>
        /// Built once from a full load; this repository never modifies it afterwards, only replaces
        /// it.
        /// </summary>
        public class Cache
        {
            /// <summary>
            /// Shared fallbacks returned when a database name has no entries, so callers get an
            /// empty collection instead of null.
            /// </summary>
            public static readonly IReadOnlyList<DbMeta> Empty = new List<DbMeta>();
            public static readonly Dictionary<string, DbMeta> EmptyDb = new();
            public static readonly Dictionary<Tuple<string, string>, DbMeta> EmptyKey = new();


            public readonly IReadOnlyList<DbMeta> AllItems;
            public readonly Dictionary<string, Dictionary<string, DbMeta>> ByDatabase = new();
            public readonly Dictionary<Tuple<string, string>, DbMeta> ByKey = new();

            /// <summary>
            /// A duplicate pair of DbName and MetaKey makes the Add into the per-database
            /// dictionary throw ArgumentException, so such data stops the snapshot from being
            /// built, even though the byKey indexer alone would simply overwrite.
            /// </summary>
            public Cache(IReadOnlyList<DbMeta> everything)
            {
                var byDb = new Dictionary<string, Dictionary<string, DbMeta>>();
                var byKey = new Dictionary<Tuple<string, string>, DbMeta>();

                //start from the beginning
                foreach (var mt in everything)
                {
                    //group by database - we need them enough to properly cache them
                    //this should create the lowest level dictionary and also entry to ByDatabase
                    byDb.GetOrCreate(mt.DbName, () => new Dictionary<string, DbMeta>()).Add(mt.MetaKey, mt);
                    byKey[Tuple.Create(mt.DbName, mt.MetaKey)] = mt;
                }

                // The list is stored as passed, so AllItems keeps the loaded order that
                // FirstOrDefault and LastOrDefault depend on.
                this.AllItems = everything;
                foreach (var kvp in byDb)
                {
                    ByDatabase[kvp.Key] = kvp.Value;
                }

                foreach (var kvp in byKey)
                {
                    ByKey[kvp.Key] = kvp.Value;
                }

            }

            public Dictionary<string, DbMeta> GetMetadataForDb(string dbname)
            {
                return ByDatabase.GetOrDefault(dbname) ?? EmptyDb;
            }
        }


        public CachedDbMetaRepo(IRepoFactory factory)
        {
            _repoFactory = factory;
            _repoHelper = new(_repoFactory);
        }

        /// <summary>
        /// The field is read once so the returned snapshot stays consistent even if a write clears
        /// _cache meanwhile.
        /// </summary>
        private Cache GetOrLoad()
        {
            var cache = _cache;

            if (cache is not null) return cache;

            lock (_lock)
            {
                if (cache is not null) return _cache;

                // Loads every row in a short-lived session; because this runs under _lock it
                // cannot overlap a write and always reads the written state.
                var metadata = _repoHelper.GetWithinSession(r => r.GetAll());
                return _cache = new Cache(metadata);
            }
        }

        #region CachedDbMetaRepo

        public DbMeta Find(object id)
        {
            // A null id returns null; any type other than exactly Tuple<string,string>, including
            // a subclass, throws ArgumentException.
            if(id == null) return null;

            if(id.GetType() != typeof(Tuple<string, string>))
                throw new System.ArgumentException("id must be a Tuple<string,string> if querying CachedDbMetaRepo");

            var kvp = (Tuple<string, string>)id;
            return Get(kvp.Item1, kvp.Item2);
        }

        public IReadOnlyList<DbMeta> GetAll() => GetOrLoad().AllItems;

        /// <summary>
        /// Unknown database names get the shared empty dictionary rather than null.
        /// </summary>
        public IReadOnlyDictionary<string, DbMeta> GetForDb(string dbname)
        {
            return GetOrLoad().ByDatabase.GetOrDefault(dbname) ?? Cache.EmptyDb;
        }

        public DbMeta Get(string dbname, string key)
        {
            // Loads the whole table first if no snapshot exists, then does a single hash lookup on
            // the name and key pair.
            var cache = GetOrLoad();
            return cache.ByKey.GetOrDefault(Tuple.Create(dbname, key));
        }

        #endregion

       

        public IEnumerable<DbMeta> FindAll()
        {
            return GetOrLoad().AllItems;
        }

        public DbMeta FirstOrDefault()
        {
            return GetOrLoad().AllItems.FirstOrDefault();
        }

        public DbMeta LastOrDefault()
        {
            return GetOrLoad().AllItems.LastOrDefault();
        }

        public int Count()
        {
            return GetOrLoad().AllItems.Count;
        }

        public ResultPage<DbMeta> GetPage(int start, int count)
        {
            throw new System.NotImplementedException();
        }

        public ResultPage<DbMeta> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
        {
            throw new System.NotImplementedException();
        }

        public void Save(DbMeta item)
        {
            lock (_lock)
            {
                // Clearing before persisting, both under _lock, means readers already holding a
                // snapshot keep using it while the next load waits here and reads the saved state;
                // the other write methods follow the same pattern.
                Interlocked.Exchange(ref _cache, null);
                _repoHelper.Save(item);
            }
        }
        public void SaveOrUpdate(DbMeta item)
        {
            lock (_lock)
            {
                Interlocked.Exchange(ref _cache, null);
                _repoHelper.SaveOrUpdate(item);
            }
        }

        public void SaveMultiple(IEnumerable<DbMeta> items)
        {
            lock (_lock)
            {
                Interlocked.Exchange(ref _cache, null);
                _repoHelper.SaveMultiple(items);
            }
        }

        public void Update(DbMeta item)
        {
            lock (_lock)
            {
                Interlocked.Exchange(ref _cache, null);
                _repoHelper.Update(item);
            }
        }

        public void UpdateMultiple(IEnumerable<DbMeta> items)
        {
            lock (_lock)
            {
                Interlocked.Exchange(ref _cache, null);
                _repoHelper.UpdateMultiple(items);
            }
        }

        public void Delete(DbMeta item)
        {
            lock (_lock)
            {
                Interlocked.Exchange(ref _cache, null);
                _repoHelper.Delete(item);
            }
        }

        public System.Linq.IQueryable<DbMeta> Query()
        {
            throw new System.NotImplementedException();
        }
    }
}
