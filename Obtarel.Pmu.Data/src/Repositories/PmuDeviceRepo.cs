namespace Obtarel.Pmu.Data.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using log4net;

    using Obtarel.Data.NHibernate;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;
    using Obtarel.Threading;

    internal class PmuDeviceRepo : BaseRepo<PmuDevice>, IPmuDeviceRepo
    {
        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(PmuDeviceRepo));

        private static readonly NamedLock<int> _locksByPmuId = new NamedLock<int>();

        public PmuDeviceRepo(NhSessionWrapper nhRepo) : base(nhRepo) { }

        /// <summary>
        /// Returns the device with this network id, creating and saving a default auto-created
        /// device if none exists yet.
        /// </summary>
        public PmuDevice GetOrCreatePmuDeviceByNetworkId(int pmuId)
        {
            var log = new PmuLog(pmuId, Log);
            log.Debug("Retrieving db state");

            // Check first w/o locking. 
            var existingPmu = Session.Query<PmuDevice>()
                .Where(d => d.NetworkID == pmuId).FirstOrDefault();
            // Fast path: most calls hit an existing device and skip the per-id lock entirely.
            if (existingPmu != null)
            {
                return existingPmu;
            }

            // LOCK
            // Pmu for the given ID might not exist yet (or race happened)
            // We lock, and retry, createing a new one if needed.
            using (_locksByPmuId.Acquire(pmuId))
            {
                // Re-query under the lock because another thread may have created the device
                // between the first check and acquiring the lock.
                existingPmu = Session.Query<PmuDevice>()
                .Where(d => d.NetworkID == pmuId).FirstOrDefault();
                if (existingPmu == null)
                {
                    log.Info("Device ", pmuId, " does not exist in database");
                    existingPmu = this.CreateDefaultPmuDeviceEntity(pmuId);
                    Session.Save(existingPmu);
                }
            } // AUTOMATIC UNLOCK HERE
            return existingPmu;
        }

        private PmuDevice CreateDefaultPmuDeviceEntity(int pmuId)
        {
            Log.Debug("[Pmu{0:00}] ".FormatWith(pmuId), "Creating default Pmu device");
            return new PmuDevice(pmuId,
                "AutoCreated_" + pmuId, description: "Auto created by ObtarelLogger on first connect",
                isAutoCreated: true);
        }

        /// <summary>
        /// The action runs under the same per-id lock, so an update cannot interleave with a
        /// concurrent create of that device.
        /// </summary>
        public void UpdatePmuProperties(int pmuId, Action<PmuDevice> action)
        {
            // Lock this device, preventing the first connect race condition when we try to GetOrCreate simultaneously on receiving multiple packets from PMU that are not in the DB yet
            // We lock based on ID since we could be updating the pmu class -> we want to prevent multiple locks at once from any other operations
            using (_locksByPmuId.Acquire(pmuId))
            {
                // This call acquires the same per-id lock again while it is already held, so the
                // NamedLock must allow re-entry from the same thread or this deadlocks.
                PmuDevice device = GetOrCreatePmuDeviceByNetworkId(pmuId);
                action(device);
                Session.Update(device);
            } // AUTOMATIC UNLOCK HERE
        }

        public List<int> GetExistingNetworkIds()
        {
            var ids =  Session.Query<PmuDevice>().Select(p=>p.NetworkID).ToList();
            // Sorted in memory, so callers always get ascending ids regardless of database order.
            ids.Sort();
            return ids;
        }
    }
}
