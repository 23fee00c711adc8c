/*
 * Caches measurement groups per device id, as either a newest-first list of all groups or just the
 * newest group, and passes every write through to short-lived database sessions. Cached entries
 * expire after ten minutes, and then ShouldKeepPreviousList decides from a shared table version
 * and the newest database row whether the old entry can stay. Each write bumps that version, drops
 * the device's entry and raises the two change events. Reads other than the per-device lookups
 * bypass the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class CachedMeasurementGroupRepo : ICachedMeasurementGroupRepo
	{
		private class GroupsCache
		{
			private readonly long _version;
			private readonly MeasurementGroup _lastGroup;
			private readonly IIndexable<MeasurementGroup> _groups;

			public long Version => _version;
			public MeasurementGroup LastGroup => _lastGroup;
			public IIndexable<MeasurementGroup> Groups => _groups;

			public GroupsCache(IIndexable<MeasurementGroup> groups, long version)
			{
				// The first element is taken as the newest group, so the timestamp lookup relies
				// on the loaded list being ordered newest-first.
				_lastGroup = groups.FirstOrDefault();
				_groups = groups;
				_version = version;
			}

			/// <summary>
			/// Entry holding only the newest group with no list; GetGroupsById passes
			/// IsCachedGroupInvalid so that such an entry is flagged when a full list is needed.
			/// </summary>
			public GroupsCache(MeasurementGroup group, long version)
			{
				_lastGroup = group;
				_groups = null;
				_version = version;
			}
		}

		private readonly IRepoFactory _repoFactory;
		private readonly ShortLivedSessionHelper<IMeasurementGroupRepo, MeasurementGroup> _repoHelper;

		private readonly Cache<int, GroupsCache> _groupsByPmuId = new Cache<int, GroupsCache>();
		private readonly IProfiler Profile = Profiler.GetProfiler(typeof(CachedMeasurementGroupRepo));

		public CachedMeasurementGroupRepo(IRepoFactory repoFactory)
		{
			_repoFactory = repoFactory;
			_repoHelper = new ShortLivedSessionHelper<IMeasurementGroupRepo, MeasurementGroup>(_repoFactory);
		}

		private IIndexable<MeasurementGroup> GetGroupsById(int pmuId)
		{
			using (Profile.Step("GetGroupsById"))
			{
				// An entry created earlier by GetLastMeasurementGroupForDevice is flagged here by
				// IsCachedGroupInvalid because its Groups is null.
				return _groupsByPmuId.GetOrAdd(
					pmuId,                                          // key
					LoadSortedGroupsFromDb,                         // valueProvider
					TimeSpan.FromMinutes(10),                       // expirationTimeSpan
					Cache.NeverExpires,                             // extensionSpan
					// ReSharper disable once ImplicitlyCapturedClosure
					g => ShouldKeepPreviousList(g, pmuId),          // keepPreviousValue
					IsCachedGroupInvalid                            // invalidKeyForOddExpired
				).Groups;
			}
		}

		private bool IsCachedGroupInvalid(GroupsCache arg)
		{
			return arg == null || arg.Groups == null;
		}

		/// <summary>
		/// Decides whether an expired entry is still current. Example: the entry was stored at
		/// version 5 with first group id 42; the table is now at version 7 but its newest group is
		/// still 42, so the entry is kept.
		/// </summary>
		private bool ShouldKeepPreviousList(GroupsCache cache, int pmuId)
		{
			// Last-group-only entries and entries with no group always fail this check and are
			// reloaded.
			if (cache.Groups == null || cache.LastGroup == null)
			{
				return false;
			}

			using (var session = _repoFactory.OpenSession())
			{
				var currentVersion = session.GetRepo<ITableVersionRepo>()
					.GetCurrentVersion(TableName);

				// If the version has not changed, no write has gone through this table since the
				// entry was loaded, so no query is needed.
				if (currentVersion == cache.Version)
				{
					return true;
				}

				// find the latest group for this device
				var lastGroup  = (session as NhSessionWrapper)
					.CommonSession
					.Query<MeasurementGroup>()
					.Where(g => g.PmuId == pmuId)
					.OrderByDescending(g => g.DateCreated)
					.FirstOrDefault();

				// A cached empty list stays valid only while the device still has no groups in the
				// database.
				if (cache.Groups.Length == 0)
				{
					return lastGroup == null;
				}

				if (lastGroup == null)
				{
					return false;
				}

				return cache.Groups.First().Id == lastGroup.Id;
			}
		}

		private GroupsCache LoadSortedGroupsFromDb(int pmuId)
		{
			using (Profile.Step("LoadSortedGroupsFromDb"))
			{
				// The version is read before the list, so a write landing between the two reads
				// leaves the stored version older than the table's. The next check then falls
				// through to comparing ids instead of matching on version.
				var version = _repoFactory.WithinSession<ITableVersionRepo, long>(r => r.GetCurrentVersion(TableName));

				var result = new GroupsCache(
					_repoHelper.GetEnumerableWithinSession<MeasurementGroup>(r => r.GetAllGroupsForDevice(pmuId)).AsIndexable(),
					version
				);

				return result;
			}
		}

		public IEnumerable<MeasurementGroup> GetAllGroupsForDevice(int pmuId)
		{
			return GetGroupsById(pmuId);
		}

		public MeasurementGroup GetLastMeasurementGroupForDevice(int pmuId)
		{
			using (Profile.Step("GetLastMeasurementGroupForDevice"))
			{
				// A full-list entry already present also supplies LastGroup, so the single-row
				// load below runs only when the device has no entry at all.
				var existing = _groupsByPmuId.GetOrDefault(pmuId);

				if (existing == null)
				{
					existing = _groupsByPmuId
						.GetOrAdd(pmuId,                                            // key
								id => LoadLastGroupFromDb(id),                      // valueProvider
								TimeSpan.FromMinutes(10),                           // expirationTimeSpan
								Cache.NeverExpires,                                 // extensionSpan
								g => ShouldKeepPreviousList(g, pmuId),              // keepPreviousValue
								g => false
						);
				}

				// LastGroup is null when the device has no groups.
				return existing.LastGroup;
			}
		}

		private GroupsCache LoadLastGroupFromDb(int pmuId)
		{
			using (Profile.Step("LoadLastGroupFromDb"))
			{
				var version = _repoFactory.WithinSession<ITableVersionRepo, long>(r => r.GetCurrentVersion(TableName));

				var result = new GroupsCache(
					_repoHelper.GetWithinSession<MeasurementGroup>(r => r.GetLastMeasurementGroupForDevice(pmuId)),
					version
				);

				return result;
			}
		}

		/// <summary>
		/// Example with groups created at 300, 200 and 100: ticks 350 returns the 300 group from
		/// the fast path, ticks 250 returns the 200 group, and ticks 50 matches nothing and returns
		/// the newest, the 300 group.
		/// </summary>
		public MeasurementGroup GetMeasurementGroupForTimestamp(int pmuId, long ticks)
		{
			var lastGroup = GetLastMeasurementGroupForDevice(pmuId);

			if (lastGroup != null && lastGroup.DateCreated <= ticks)
			{
				return lastGroup;
			}

			var groups = GetGroupsById(pmuId);

			for (int i = 0, l = groups.Length; i < l; i++)
			{
				var group = groups[i];
				if (group.DateCreated <= ticks)
				{
					return group;
				}
			}

			// Null only when the device has no groups.
			return groups.FirstOrDefault();
		}

		public void Save(MeasurementGroup item)
		{
			_repoHelper.DoWithinSession(r => r.Save(item));
			OnDataChanged(item.PmuId);
		}	

		public void SaveOrUpdate(MeasurementGroup item)
		{
			_repoHelper.DoWithinSession(r => r.SaveOrUpdate(item));
			OnDataChanged(item.PmuId);
		}

		public void Update(MeasurementGroup item)
		{
			_repoHelper.DoWithinSession(r => r.Update(item));
			OnDataChanged(item.PmuId);
		}

		public void Delete(MeasurementGroup item)
		{
			_repoHelper.DoWithinSession(r => r.Delete(item));
			OnDataChanged(item.PmuId);
		}

		/// <summary>
		/// This and the following reads go straight to the database and leave the cache untouched.
		/// </summary>
		public MeasurementGroup Find(object id)
		{
			return _repoHelper.GetWithinSession<MeasurementGroup>(r => r.Find(id));
		}

		public IEnumerable<MeasurementGroup> FindAll()
		{
			return _repoHelper.GetWithinSession<IEnumerable<MeasurementGroup>>(r => r.FindAll());
		}

		public MeasurementGroup FirstOrDefault()
		{
			return _repoHelper.GetWithinSession<MeasurementGroup>(r => r.FirstOrDefault());
		}

		public MeasurementGroup LastOrDefault()
		{
			return _repoHelper.GetWithinSession<MeasurementGroup>(r => r.LastOrDefault());
		}

		/// <summary>
		/// Sees only devices that are currently cached; an entry that holds no list adds nothing.
		/// </summary>
		public IQueryable<MeasurementGroup> Query()
		{
			// Sees only devices that are currently cached; an entry that holds no list adds nothing.
			return _groupsByPmuId.Values.SelectMany(g => g.Groups ?? Enumerable.Empty<MeasurementGroup>()).AsQueryable();
		}

		public ResultPage<MeasurementGroup> GetPage(int start, int count)
		{
			return _repoHelper.GetWithinSession<ResultPage<MeasurementGroup>>(r => r.GetPage(start, count));
		}

		public ResultPage<MeasurementGroup> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
		{
			return _repoHelper.GetWithinSession<ResultPage<MeasurementGroup>>(r => r.GetPageSorted(start, count, sortProperty, descending));
		}

		public void SaveMultiple(IEnumerable<MeasurementGroup> items)
		{
			_repoHelper.DoWithinSession(r => r.SaveMultiple(items));
			// One invalidation per distinct device, so a batch covering three devices bumps the
			// version three times.
			foreach (var m in items.Distinct(m => m.PmuId))
				OnDataChanged(m.PmuId);
		}

		public void UpdateMultiple(IEnumerable<MeasurementGroup> items)
		{
			_repoHelper.DoWithinSession(r => r.UpdateMultiple(items));
			foreach (var m in items.Distinct(m => m.PmuId))
				OnDataChanged(m.PmuId);
		}

		public int Count()
		{
			return _repoHelper.GetWithinSession<int>(r => r.Count());
		}

		private void OnDataChanged(int pmuId)
		{
			// The version is bumped before the entry is removed and the events fire, so a handler
			// that reloads stores the new version.
			IncrementVersion();
			InvalidateCache(pmuId);
			OnDatabaseModified(pmuId);
		}

		/// <summary>
		/// Unlike OnDataChanged, this leaves the table version as it is and raises only
		/// DeviceCacheInvalidated.
		/// </summary>
		public void InvalidateCache(int pmuId)
		{
			_groupsByPmuId.Remove(pmuId);
			OnDeviceCacheInvalidated(pmuId);
		}

		public MeasurementGroup ChangeLastGroupForPmu(int pmuId, Func<MeasurementGroup, MeasurementGroup> func)
		{
			var log = new PmuLog(pmuId, typeof (CachedMeasurementGroupRepo).FullName);
			var existing = GetLastMeasurementGroupForDevice(pmuId);

			log.Info(" -> Changing last cached group. Existing group is: ", existing?.ToString());

			var result = _repoHelper.GetWithinSession(r => r.ChangeLastGroupForPmu(pmuId, func));
			OnDataChanged(pmuId);

			// The entry was removed by OnDataChanged, so this call loads the newest group again
			// from the database for the log line.
			existing = GetLastMeasurementGroupForDevice(pmuId);

			log.Info(" -> New group is: ", existing?.ToString());

			return result;
		}

		public event Action<int> DeviceCacheInvalidated;

		public void OnDeviceCacheInvalidated(int pmuId)
		{
			var handler = DeviceCacheInvalidated;
			handler?.Invoke(pmuId);
		}

		public event Action<int> DatabaseModified;

		public void OnDatabaseModified(int pmuId)
		{
			var handler = DatabaseModified;
			handler?.Invoke(pmuId);
		}

		/// <summary>
		/// Used as the row key for the table version, so every device shares one version counter.
		/// </summary>
		public string TableName => typeof (MeasurementGroup).Name;

		private void IncrementVersion()
		{
			_repoFactory.WithinSession<ITableVersionRepo>(r => r.IncrementVersion(TableName));
		}
	}
}
