/*
 * Reads and stores a PMU device's measurement groups through the session, treating the group with
 * the newest DateCreated as the device's current one. When a device has no group, a fallback group
 * dated at the Unix epoch is created and saved while the lock for that pmuId is held. The query is
 * repeated inside that lock before anything is created. ChangeLastGroupForPmu passes the current
 * group to a caller's function under the same lock, then saves or updates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class MeasurementGroupRepo : BaseRepo<MeasurementGroup>, IMeasurementGroupRepo
	{
		/// <summary>
		/// Static, so every repo instance shares the same per-pmuId locks.
		/// </summary>
		private static readonly NamedLock<int> _locksByPmuId = new NamedLock<int>();
		private static readonly ILog Log = LogManager.GetLogger(typeof(MeasurementGroupRepo));

		public MeasurementGroupRepo(NhSessionWrapper repo) : base(repo)
		{ }

		public IEnumerable<MeasurementGroup> GetAllGroupsForDevice(int pmuId)
		{
			var list = Session.Query<MeasurementGroup>()
					.Where(g => g.PmuId == pmuId)
					.OrderByDescending(g => g.DateCreated)
					.ToList();
			
			if (list.Count == 0) // create default group
			{
				using(_locksByPmuId.Acquire(pmuId))
				{
					// Re-queries inside the lock so a group saved meanwhile by another holder of
					// this pmuId's lock is returned rather than a second fallback being created.
					var lastGroup = TryGetLastMeasurementGroupForDevice(pmuId);
					if (lastGroup != null)
					{
						list.Add(lastGroup);
					}
					else
					{
						var group = CreateFallbackMeasGroupEntity(pmuId);
						Save(group);
						list.Add(group);
					}
				}
			}
			return list;
		}

		private MeasurementGroup TryGetLastMeasurementGroupForDevice(int pmuId)
		{
			return Session.Query<MeasurementGroup>()
				.Where(g => g.PmuId == pmuId)
				.OrderByDescending(g => g.DateCreated)
				.FirstOrDefault();
		}

		public MeasurementGroup GetMeasurementGroupForTimestamp(int pmuId, long ticks)
		{
			// Picks the newest group created at or before ticks; because the fallback is dated at
			// the epoch, any later timestamp matches it.
			var res = Session.Query<MeasurementGroup>()
					.Where(g => g.PmuId == pmuId && g.DateCreated <= ticks)
					.OrderByDescending(g => g.DateCreated)
					.FirstOrDefault();

			// Covers ticks older than every group: the latest group is returned instead, or a
			// fallback is created.
			if (res == null)
				res = GetLastMeasurementGroupForDevice(pmuId);
			
			return res;
		}

		public MeasurementGroup GetLastMeasurementGroupForDevice(int pmuId)
		{
			MeasurementGroup result = TryGetLastMeasurementGroupForDevice(pmuId);
			if (result != null)
				return result;
			
			using (_locksByPmuId.Acquire(pmuId))
			{
				// Second check under the lock, with the same purpose as in GetAllGroupsForDevice.
				result = TryGetLastMeasurementGroupForDevice(pmuId);
					
				if (result != null)
					return result;
				
				new PmuLog(pmuId, Log).Info($"Measurement group does not exist, creating new group");

				var group = CreateFallbackMeasGroupEntity(pmuId);
				Save(group);
				return group;
			}
		}

		private MeasurementGroup CreateFallbackMeasGroupEntity(int pmuId)
		{
			string prefix = $"[Pmu{pmuId:00}] ";
			Log.Debug(prefix, "Creating default Measurement group");

			var location = GpsLocationRepo.CreateDefaultGpsLocation(pmuId);

			return new MeasurementGroup(
				$"New device (#{pmuId})",
				$"Group '{prefix}' auto created on FIRST CONNECT",
				new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks,
				0, //UnixEpoch = 1970-1-1. https://stackoverflow.com/questions/2391672/c-sharp-ticks-to-epoch
				pmuId,
				location,
				FwVersion.Empty,
				DeviceFunctionsInfo.Empty,
				0,
				FwVersion.Empty,
				PmuProperties.None,
				50,
				0L,
				null,
				null
			);
		}

		public MeasurementGroup ChangeLastGroupForPmu(int pmuId, Func<MeasurementGroup, MeasurementGroup> func)
		{
			using (_locksByPmuId.Acquire(pmuId))
			{
				var log = new PmuLog(pmuId, Log);
				var oldGroup = GetLastMeasurementGroupForDevice(pmuId);
				log.Info("Changing existing group ", oldGroup.ToString());
				var newGroup = func((MeasurementGroup)oldGroup);
				// An Id of 0 marks a location not yet persisted; it is saved before the group that
				// refers to it.
				if (newGroup.Location.Id == 0)
				{
					log.Info("Location is transient, saving");
					Session.NhSession.Save(newGroup.Location);
				}

				// Reference check: a new instance from func is saved as another group, while the
				// returned original is updated in place.
				if (newGroup != oldGroup)
				{
					log.Info("Saving new group: ", newGroup.ToString());
					Save(newGroup);
				}
				else
				{
					log.Info("Updating existing group: ", newGroup.ToString());
					Update(newGroup);
				}

				return newGroup;
			}
		}
	}
}
