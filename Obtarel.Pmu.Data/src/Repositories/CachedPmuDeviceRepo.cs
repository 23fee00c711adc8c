/*
 * Caches PMU devices by network id in a static cache shared by every instance. It also keeps the
 * known network ids as a bag plus a sorted list loaded from the database.
 * GetOrCreatePmuDeviceByNetworkId loads and caches on a miss, while Find, FindAll and the paging
 * methods go to the database. FirstOrDefault, LastOrDefault, Query and Count see only cached
 * devices. After each database write, OnDataChanged bumps the table version, drops the cached
 * device and raises both events; writes that may add or remove an id also push it into the bag,
 * forcing a list reload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Extensions;
using Obtarel.Diagnostics;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class CachedPmuDeviceRepo : ICachedPmuDeviceRepo
    {
        private readonly IRepoFactory _repoFactory;
        private readonly ShortLivedSessionHelper<IPmuDeviceRepo, PmuDevice> _repoHelper;
        /// <summary>
        /// The bag collects every id seen since the last load, duplicates included; a count that
        /// differs from the list's is the only signal that the list must be reloaded.
        /// </summary>
        private ConcurrentBag<int> _networkIdsCache;
        private List<int> _networkIdsListCache;
        private readonly object _networkIdsCacheInitLock = new Object();

        public CachedPmuDeviceRepo(IRepoFactory factory)
        {
            _repoFactory = factory;
            _repoHelper = new ShortLivedSessionHelper<IPmuDeviceRepo, PmuDevice>(_repoFactory);
        }

        /// <summary>
        /// Static, so every instance shares these entries, and an invalidation through one instance
        /// evicts them for all.
        /// </summary>
        static private readonly Collections.Cache<int, PmuDevice> _deviceInfoCache = new Collections.Cache<int, PmuDevice>();

        public PmuDevice GetOrCreatePmuDeviceByNetworkId(int pmuId)
        {
            using (new DebugStopwatch("GetOrCreatePmuDeviceByNetworkId"))
            {
                return _deviceInfoCache.GetOrAdd
                    (pmuId,
                    id => GetOrCreatePmuDeviceByNetworkIdNow(id),
                    TimeSpan.FromMinutes(15),
                    null);
            }
        }

        public void UpdatePmuProperties(int pmuId, Action<PmuDevice> action)
        {
            _repoHelper.DoWithinSession(r => r.UpdatePmuProperties(pmuId, action));
            // The action is applied by the database repo inside its session; the cached device is
            // dropped afterwards, so the next read sees the change.
            OnDataChanged(pmuId);
        }

        // These two are needed to keep the cache up to date when underlying NH repos finish saving things.
        private void OnDataChanged(int pmuId)
        {
            // The version bump runs in its own session before the entry is removed and the events
            // fire.
            IncrementVersion();
            InvalidateCache(pmuId);
            OnDatabaseModified(pmuId);
        }

        public void InvalidateCache(int pmuId)
        {
            _deviceInfoCache.Remove(pmuId);
            OnDeviceCacheInvalidated(pmuId);
        }

        private PmuDevice GetOrCreatePmuDeviceByNetworkIdNow(int pmuId)
        {
            // Records the id once the device exists so GetExistingNetworkIds sees its bag count
            // differ from the sorted list and reloads.
            var device = _repoHelper.GetWithinSession
                (r => r.GetOrCreatePmuDeviceByNetworkId(pmuId));
            UpdateListOfPmus(pmuId);
            return device;
        }

        public PmuDevice Find(object id)
        {
            return _repoHelper.Find(id);
        }

        public System.Collections.Generic.IEnumerable<PmuDevice> FindAll()
        {
            return _repoHelper.FindAll();
        }

        public PmuDevice FirstOrDefault()
        {
            return _deviceInfoCache.FirstOrDefault();
        }

        public PmuDevice LastOrDefault()
        {
            return _deviceInfoCache.LastOrDefault();
        }

        public ResultPage<PmuDevice> GetPage(int start, int count)
        {
            return _repoHelper.GetPage(start, count);
        }

        public ResultPage<PmuDevice> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            return _repoHelper.GetPageSorted(start, count, property, descending);
        }

        public IQueryable<PmuDevice> Query()
        {
            return _deviceInfoCache.Values.AsQueryable();
        }

        public int Count()
        {
            // Number of cached devices, not of rows in the database.
            return _deviceInfoCache.Count();
        }

        public void Save(PmuDevice item)
        {
            _repoHelper.Save(item);
            UpdateListOfPmus(item.NetworkID);
            OnDataChanged(item.NetworkID);
        }

        public void SaveOrUpdate(PmuDevice item)
        {
            _repoHelper.SaveOrUpdate(item);
            UpdateListOfPmus(item.NetworkID);
            OnDataChanged(item.NetworkID);
        }

        public void Update(PmuDevice item)
        {
            _repoHelper.Update(item);
            OnDataChanged(item.NetworkID);
        }

        public void Delete(PmuDevice item)
        {
            _repoHelper.Delete(item);
            // Adding the deleted id makes the bag count exceed the list's, so the next
            // GetExistingNetworkIds reloads and the id drops out of the list.
            UpdateListOfPmus(item.NetworkID);
            OnDataChanged(item.NetworkID);
        }

        public void SaveMultiple(IEnumerable<PmuDevice> items)
        {
            _repoHelper.SaveMultiple(items);
            // Distinct by NetworkID handles each id once, so two items for the same device cause
            // one version bump and one pair of events.
            foreach (var change in items.Distinct(m => m.NetworkID))
            {
                UpdateListOfPmus(change.NetworkID);
                OnDataChanged(change.NetworkID);
            }
        }

        public void UpdateMultiple(IEnumerable<PmuDevice> items)
        {
            _repoHelper.UpdateMultiple(items);
            foreach (var change in items.Distinct(m => m.NetworkID))
                OnDataChanged(change.NetworkID);
        }

        #region IRepoCachedByPmu Members
        public event Action<int> DeviceCacheInvalidated;
        public event Action<int> DatabaseModified;

        public List<int> GetExistingNetworkIds()
        {
            // Checked again inside the lock so callers racing on a stale list cause one reload.
            // Example: list [1,2,5] with a bag of 3; saving id 7 makes the bag 4, so the next call
            // reloads to [1,2,5,7]. Saving existing id 2 also makes the bag 4 and forces a reload
            // that restores matching counts of 3.
            if(_networkIdsListCache == null ||
                (_networkIdsCache.Count != _networkIdsListCache.Count))
            {
                lock(_networkIdsCacheInitLock)
                {
                    if (_networkIdsListCache == null ||
                        (_networkIdsCache.Count != _networkIdsListCache.Count))
                    {
                        List<int> list = _repoHelper.GetWithinSession
                            (r => r.GetExistingNetworkIds());

                        ConcurrentBag<int> bag = new ConcurrentBag<int>(list);
                        // The bag is built before the sort; only its count is compared, so its
                        // order does not matter.
                        list.Sort();

                        _networkIdsCache = bag;
                        _networkIdsListCache = list;
                    }
                }
            }

            // Returns the cached list itself, so callers share one instance.
            return _networkIdsListCache;
        }

        private void UpdateListOfPmus(int pmuId)
        {
            lock (_networkIdsCacheInitLock)
            {
                // C# locks are reentrant, so loading here while holding the lock does not deadlock
                // when GetExistingNetworkIds takes the same lock.
                if (_networkIdsCache == null)
                    GetExistingNetworkIds();

                _networkIdsCache.Add(pmuId);
            }
        }

        public void OnDeviceCacheInvalidated(int pmuId)
        {
            DeviceCacheInvalidated?.Invoke(pmuId);
        }

        public void OnDatabaseModified(int pmuId)
        {
            DatabaseModified?.Invoke(pmuId);
        }
        #endregion

        #region ISelfManagedRepo Members
        public string TableName { get { return typeof(PmuDevice).Name; } }
        #endregion

        private void IncrementVersion()
        {
            // TableName, the entity type's name, is the key whose version is incremented.
            _repoFactory.WithinSession<ITableVersionRepo>(r => r.IncrementVersion(TableName));
        }
    }
}
