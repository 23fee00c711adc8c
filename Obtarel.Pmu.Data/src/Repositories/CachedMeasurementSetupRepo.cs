/*
 * Keeps each device's measurement setups in memory, keyed by PMU id, and answers setup lookups
 * from them, while plain repository calls go straight to short-lived database sessions. Each cache
 * entry records the table version read when it was loaded. When an entry is rechecked,
 * ShouldKeepPreviousList keeps it if that version is unchanged or the device's newest row still
 * matches. Lookups by timestamp and by successor read each list as ordered newest first. Every
 * write through this class bumps the shared table version, drops the device's entry and raises the
 * invalidation and modification events, in that order.
 */
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using IEnumerableExt = Obtarel.Extensions.IEnumerableExt;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class CachedMeasurementSetupRepo : ICachedMeasurementSetupRepo
    {
        /// <summary>
        /// Holds either a device's full list, whose first element becomes LastSetup, or only its
        /// newest setup with a null list; Version is the table version read before loading.
        /// </summary>
        private class SetupsCache
        {
            private readonly long _version;
            private readonly MeasurementSetup _lastSetup;
            private readonly IIndexable<MeasurementSetup> _setups;

            public long Version => _version;
            
            public MeasurementSetup LastSetup => _lastSetup;
            
            public IIndexable<MeasurementSetup> Setups => _setups;

            public SetupsCache(IIndexable<MeasurementSetup> setups, long version)
            {
                // Taking the first element as the last setup relies on the list being sorted
                // newest first; an empty list gives a null LastSetup.
                _lastSetup = setups.FirstOrDefault();
                _setups = setups;
                _version = version;
            }

            public SetupsCache(MeasurementSetup setup, long version)
            {
                _lastSetup = setup;
                // A null list marks an entry that can answer GetLastMeasurementSetupForDevice but
                // not the list lookups.
                _setups = null;
                _version = version;
            }
        }

        private readonly IRepoFactory _repoFactory;
        private readonly ShortLivedSessionHelper<IMeasurementSetupRepo, MeasurementSetup> _repoHelper;
        /// <summary>
        /// Each entry under a PMU id may hold a full list or only the newest setup, depending on
        /// which lookup loaded it.
        /// </summary>
        private readonly Cache<int, SetupsCache> _setupsByPmuId = new Cache<int, SetupsCache>();
        private readonly IProfiler Profile = Profiler.GetProfiler(typeof(CachedMeasurementSetupRepo));

        public CachedMeasurementSetupRepo(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
            _repoHelper = new ShortLivedSessionHelper<IMeasurementSetupRepo, MeasurementSetup>(_repoFactory);
        }

        private IIndexable<MeasurementSetup> GetSetupsById(int pmuId)
        {
            using (Profile.Step("GetSetupsById"))
            {
                // IsCachedSetupInvalid is passed so that an entry built by LoadLastSetupFromDb,
                // which has no list, is judged invalid for this lookup, which needs the list.
                return _setupsByPmuId.GetOrAdd(pmuId,
                    LoadSortedSetupsFromDb,
                    TimeSpan.FromMinutes(10),
                    Cache.NeverExpires,
                    g => ShouldKeepPreviousList(g, pmuId),
                    IsCachedSetupInvalid).Setups;
            }
        }

        private bool IsCachedSetupInvalid(SetupsCache arg)
        {
            return (arg == null || arg.Setups == null);
        }

        private bool ShouldKeepPreviousList(SetupsCache cache, int pmuId)
        {
            // Entries holding only the last setup, and entries whose list was empty, are never
            // kept.
            if (cache.Setups == null || cache.LastSetup == null)
                return false;

            using (var session = _repoFactory.OpenSession())
            {
                //Check if it wasn't a update to some older data
                if (session.GetRepo<ITableVersionRepo>().GetCurrentVersion(TableName) == cache.Version)
                    return true;

                // The version has changed, so the device's newest row by DateCreated is fetched to
                // see whether the change reached the head of this device's list.
                var newestItem = (session as NhSessionWrapper).CommonSession.Query<MeasurementSetup>()
                    .Where(g => g.PmuId == pmuId)
                    .OrderByDescending(g => g.DateCreated)
                    .FirstOrDefault();

                if (cache.Setups.Length == 0)
                {
                    return (newestItem == null);
                }

                if (newestItem == null)
                    return false;

                // The entry is kept only if the cached newest setup is the same row with the same
                // L1Clamp and L1ClampAlt values; changes to older rows or to other devices leave
                // the list in place.
                var cachedItem = cache.Setups.First();
                if (cachedItem.Id != newestItem.Id)
                    return false;

                return (cachedItem.L1Clamp == newestItem.L1Clamp &&
                    cachedItem.L1ClampAlt == newestItem.L1ClampAlt);
            }
        }

        private SetupsCache LoadSortedSetupsFromDb(int pmuId)
        {
            using (new DebugStopwatch("LoadSortedSetupsFromDb"))
            {
                // The version is read before the rows, so a write landing between the two reads
                // leaves the entry with an older version, and the quick version check fails on the
                // next recheck.
                long version = _repoFactory.WithinSession<ITableVersionRepo, long>(r => r.GetCurrentVersion(TableName));

                var result = _repoHelper.GetEnumerableWithinSession(
                    r => r.GetAllSetupsForDevice(pmuId)
                    ).AsIndexable();

                return new SetupsCache(result, version);
            }
        }

        public IEnumerable<MeasurementSetup> GetAllSetupsForDevice(int pmuId)
        {
            return GetSetupsById(pmuId);
        }

        public MeasurementSetup GetLastMeasurementSetupForDevice(int pmuId)
        {
            using (Profile.Step("GetLastMeasurementSetupForDevice"))
            {
                // An existing entry of either kind is used as is, so a cached full list answers
                // without a query.
                var cache = _setupsByPmuId.GetOrDefault(pmuId);
                if (cache == null)
                {
                    // Only the newest setup is loaded; the invalidity test here never rejects, and
                    // ShouldKeepPreviousList returns false for these list-less entries.
                    cache = _setupsByPmuId.GetOrAdd(pmuId,
                    id => LoadLastSetupFromDb(id),
                    TimeSpan.FromMinutes(10),
                    Cache.NeverExpires,
                    g => ShouldKeepPreviousList(g, pmuId),
                    g => false);
                }

                // Null when the device has no setups.
                return cache.LastSetup;
            }
        }

        private SetupsCache LoadLastSetupFromDb(int pmuId)
        {
            using (Profile.Step("LoadLastSetupFromDb"))
            {
                long version = _repoFactory.WithinSession<ITableVersionRepo, long>(r => r.GetCurrentVersion(TableName));

                var result = _repoHelper.GetWithinSession(
                    r => r.GetLastMeasurementSetupForDevice(pmuId)
                    );

                return new SetupsCache(result, version);
            }
        }

        public MeasurementSetup GetMeasurementSetupForTimestamp(int pmuId, long ticks)
        {
            // The newest setup applies to any time at or after its creation, so this case needs no
            // full list.
            var last = GetLastMeasurementSetupForDevice(pmuId);
            if (last != null && last.DateCreated <= ticks)
            {
                return last;
            }

            // Scans newest first and returns the first setup created at or before ticks; with
            // setups at 300, 200 and 100, ticks 250 gives the one at 200 and ticks 50 gives null.
            foreach (var setup in GetSetupsById(pmuId))
            {
                if (setup.DateCreated <= ticks)
                {
                    return setup;
                }
            }

            return null;
        }

        public MeasurementSetup GetNextSetupForPmu(int pmuId, long ticksOfCurrentSetup)
        {
            // Returns the setup that followed the one created at ticksOfCurrentSetup, reading the
            // list as newest first.
            var setups = GetSetupsById(pmuId);
            int count = setups.Length;

            if (count == 0) return null;

            // If the newest setup is not later than the given ticks, no setup follows it.
            if (setups[0].DateCreated <= ticksOfCurrentSetup)
            {
                return null;
            }

            // Finds the first index whose successor is not later than ticks; with setups at 300,
            // 200 and 100, ticks 200 gives the one at 300 and ticks 150 gives the one at 200.
            for (int i = 0; i < count - 1; i++)
            {
                if (setups[i + 1].DateCreated <= ticksOfCurrentSetup) return setups[i];
            }

            // Every setup is later than ticks, so the oldest one is next; ticks 50 gives the one
            // at 100.
            return setups[count - 1];
        }

        #region IRepo implementation

        public void Save(MeasurementSetup item)
        {
            // The database write comes first, so an exception from it skips OnDataChanged and
            // leaves the cache untouched.
            _repoHelper.DoWithinSession(r => r.Save(item));
            OnDataChanged(item.PmuId);
        }

        public void SaveOrUpdate(MeasurementSetup item)
        {
            _repoHelper.DoWithinSession(r => r.SaveOrUpdate(item));
            OnDataChanged(item.PmuId);
        }

        public void Update(MeasurementSetup item)
        {
            _repoHelper.DoWithinSession(r => r.Update(item));
            OnDataChanged(item.PmuId);
        }

        public void Delete(MeasurementSetup item)
        {
            _repoHelper.DoWithinSession(r => r.Delete(item));
            OnDataChanged(item.PmuId);
        }

        public MeasurementSetup Find(object id)
        {
            // Single-item, full and paged reads skip the cache and query the database on each
            // call.
            return _repoHelper.GetWithinSession(r => r.Find(id));
        }

        public IEnumerable<MeasurementSetup> FindAll()
        {
            return _repoHelper.GetWithinSession(r => r.FindAll());
        }

        public MeasurementSetup FirstOrDefault()
        {
            return _repoHelper.GetWithinSession(r => r.FirstOrDefault());
        }

        public MeasurementSetup LastOrDefault()
        {
            return _repoHelper.GetWithinSession(r => r.LastOrDefault());
        }

        public ResultPage<MeasurementSetup> GetPage(int start, int count)
        {
            return _repoHelper.GetWithinSession(r => r.GetPage(start, count));
        }

        public ResultPage<MeasurementSetup> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
        {
            return _repoHelper.GetWithinSession(r => r.GetPageSorted(start, count, sortProperty, descending));
        }

        public IQueryable<MeasurementSetup> Query()
        {
            // Built only from entries currently cached with full lists; devices not yet loaded and
            // last-setup-only entries contribute nothing, so this runs no database query.
            var setups = _setupsByPmuId.Values;
            return setups.SelectMany(g => g.Setups ?? Enumerable.Empty<MeasurementSetup>()).AsQueryable();
        }

        public void SaveMultiple(IEnumerable<MeasurementSetup> items)
        {
            _repoHelper.DoWithinSession(r => r.SaveMultiple(items));

            // Notifies once per distinct PmuId rather than once per item; items is enumerated a
            // second time here, after the save.
            foreach (var item in items.Distinct(m => m.PmuId))
            {
                OnDataChanged(item.PmuId);
            }
        }

        public void UpdateMultiple(IEnumerable<MeasurementSetup> items)
        {
            _repoHelper.DoWithinSession(r => r.UpdateMultiple(items));

            foreach (var item in items.Distinct(m => m.PmuId))
            {
                OnDataChanged(item.PmuId);
            }
        }

        public int Count()
        {
            return _repoHelper.GetWithinSession(r => r.Count());
        }

        #endregion

        //called upon any data change in the related table
        private void OnDataChanged(int pmuId)
        {
            IncrementVersion();//informs other instances

            InvalidateCache(pmuId);//clears local cache and informs dependant caches

            // Raised after the entry is removed, so handlers that read back through this repo load
            // fresh rows.
            OnDatabaseModified(pmuId);
        }
        
        /// <summary>
        /// Called when a remote installation changes the related table, 
        /// clears local values and informs connected dependant caches.
        /// </summary>
        public void InvalidateCache(int pmuId)
        {
            // Removing the key drops the device's entry whether it held a full list or only the
            // last setup.
            _setupsByPmuId.Remove(pmuId);

            OnDeviceCacheInvalidated(pmuId);
        }

        public event Action<int> DeviceCacheInvalidated;

        //Informs dependant caches
        public void OnDeviceCacheInvalidated(int pmuId)
        { 
            // Raised both for writes made here and for remote invalidations, whereas
            // DatabaseModified is raised only for writes made through this instance.
            DeviceCacheInvalidated?.Invoke(pmuId);
        }

        public event Action<int> DatabaseModified;

        public void OnDatabaseModified(int pmuId)
        {
            DatabaseModified?.Invoke(pmuId);
        }

        public string TableName
        {
            // The entity type name is the key for this table's version counter, shared by loads,
            // rechecks and IncrementVersion.
            get { return typeof(MeasurementSetup).Name; }
        }

        private void IncrementVersion()
        {
            _repoFactory.WithinSession<ITableVersionRepo>(r => r.IncrementVersion(TableName));
        }
    }
}
