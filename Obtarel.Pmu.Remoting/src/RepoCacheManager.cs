/*
 * Keeps repository caches in step with another side by turning local database modifications into
 * batched invalidation messages and applying invalidation messages it receives. Attach subscribes
 * to DatabaseModified on five cached repositories. Each event adds the changed id to the matching
 * list of a pending MustInvalidateRepoCacheDTO under _lock and notifies a DelayedIdleWorker. The
 * worker calls Flush, which takes the pending DTO through GetCache, resetting it to null, and
 * raises ItemProduced. ConsumeItem works in the other direction and invalidates the listed ids in
 * each repository. Stop detaches the handlers and disposes the worker.
 */
using System;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Threading;

namespace Obtarel.Pmu.Remoting
{
    public class RepoCacheManager : IConsumer<MustInvalidateRepoCacheDTO>, IStoppable, IProducer<MustInvalidateRepoCacheDTO>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (RepoCacheManager));

        bool _attached = false;
        readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Accumulates ids since the last GetCache, with null meaning nothing changed. The first
        /// handler after each take creates it afresh.
        /// </summary>
        volatile MustInvalidateRepoCacheDTO _currentStatus = null;
        readonly DelayedIdleWorker _delayedUpdate;
        readonly object _lock = new object();

        public RepoCacheManager(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
            // Several modifications notified before Flush runs end up in the same DTO, because
            // Flush takes everything accumulated so far.
            _delayedUpdate = new DelayedIdleWorker(Flush, 1000);
            Attach();
        }

        /// <summary>
        /// Called by the worker. Nothing is raised when no handler is subscribed or nothing
        /// changed; with no handler, the changes just taken are dropped.
        /// </summary>
        private void Flush()
        {
            var status = GetCache();
            // Copied to a local so a handler removed between the null check and the call cannot
            // cause a null invocation.
            var handler = ItemProduced;
            if (handler != null && status != null)
            {
                handler(this, new ProducedItemEventArgs<MustInvalidateRepoCacheDTO>(status));
            }
        }

        public void Attach()
        {
            // Repeated calls are ignored, so Attach never subscribes the handlers twice.
            if (_attached)
                return;

            _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>().DatabaseModified += ICachedPmuDeviceRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>().DatabaseModified +=
                ICachedMeasurementSetupRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().DatabaseModified +=
                ICachedMeasurementGroupRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedPendingPmuSettingUploadRepo>().DatabaseModified +=
                ICachedPendingPmuSettingUploadRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedC37LinkConfigRepo>().DatabaseModified += ICachedC37LinkConfigRepo_DatabaseModified;
            _attached = true;
        }

        public void Detach()
        {
            if (!_attached)
                return;

            _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>().DatabaseModified -=
                ICachedPmuDeviceRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>().DatabaseModified -=
                ICachedMeasurementSetupRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().DatabaseModified -=
                ICachedMeasurementGroupRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedPendingPmuSettingUploadRepo>().DatabaseModified -=
                ICachedPendingPmuSettingUploadRepo_DatabaseModified;
            _repoFactory.GetSelfManagedRepo<ICachedC37LinkConfigRepo>().DatabaseModified -=
                ICachedC37LinkConfigRepo_DatabaseModified;
            _attached = false;
        }

        /// <summary>
        /// Every handler follows the same pattern: create the pending DTO if a take has emptied it,
        /// add the id to this repository's list inside the lock, then notify the worker outside the
        /// lock.
        /// </summary>
        void ICachedPendingPmuSettingUploadRepo_DatabaseModified(int id)
        {
            lock (_lock)
            {
                this._currentStatus = _currentStatus ?? new MustInvalidateRepoCacheDTO();
                _currentStatus.PendingChangesRepo.Add(id);
            }
            _delayedUpdate.Notify();
        }

        void ICachedMeasurementGroupRepo_DatabaseModified(int id)
        {
            lock (_lock)
            {
                this._currentStatus = _currentStatus ?? new MustInvalidateRepoCacheDTO();
                _currentStatus.MeasGroupRepo.Add(id);
            }
            _delayedUpdate.Notify();
        }
        
        void ICachedMeasurementSetupRepo_DatabaseModified(int id)
        {
            lock (_lock)
            {
                this._currentStatus = _currentStatus ?? new MustInvalidateRepoCacheDTO();
                _currentStatus.MeasSetupRepo.Add(id);
            }
            _delayedUpdate.Notify();
        }
        
        void ICachedPmuDeviceRepo_DatabaseModified(int id)
        {
            lock (_lock)
            {
                this._currentStatus = _currentStatus ?? new MustInvalidateRepoCacheDTO();
                _currentStatus.PmuDeviceRepo.Add(id);
            }
            _delayedUpdate.Notify();
        }

        void ICachedC37LinkConfigRepo_DatabaseModified(int id)
        {
            lock (_lock)
            {
                this._currentStatus = _currentStatus ?? new MustInvalidateRepoCacheDTO();
                _currentStatus.C37SettingsRepo.Add(id);
            }
            _delayedUpdate.Notify();
        }

        /// <summary>
        /// Returns and clears the pending DTO under the same lock the handlers use. While detached
        /// it returns null and leaves pending ids in place.
        /// </summary>
        public MustInvalidateRepoCacheDTO GetCache()
        {
            if (!_attached)
                return null;

            lock (_lock)
            {
                var c = _currentStatus;
                _currentStatus = null;
                return c;
            }
        }

        /// <summary>
        /// Applies invalidations from a received message, invalidating every id in each of the five
        /// lists in the matching repository. For example, PmuDeviceRepo [3, 7] invalidates entries
        /// 3 and 7 of ICachedPmuDeviceRepo.
        /// </summary>
        public void ConsumeItem(MustInvalidateRepoCacheDTO invalidateMessage)
        {
            var pmuRepo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
            foreach (int i in invalidateMessage.PmuDeviceRepo)
            {
                Log.Debug("Received external invalidate request: ", "PmuDeviceRepo ","PMU#", i);
                pmuRepo.InvalidateCache(i);
            }

            var msRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();
            foreach (int i in invalidateMessage.MeasSetupRepo)
            {
                Log.Debug("Received external invalidate request: ", "MeasSetupRepo ", "PMU#", i);
                msRepo.InvalidateCache(i);
            }

            var mgRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
            foreach (int i in invalidateMessage.MeasGroupRepo)
            {
                Log.Debug("Received external invalidate request: ", "MeasGroupRepo ", "PMU#", i);
                mgRepo.InvalidateCache(i);
            }

            var psRepo = _repoFactory.GetSelfManagedRepo<ICachedPendingPmuSettingUploadRepo>();
            foreach (int i in invalidateMessage.PendingChangesRepo)
            {
                Log.Debug("Received external invalidate request: ", "PendingChangesRepo ", "PMU#", i);
                psRepo.InvalidateCache(i);
            }

            var c37sRepo = _repoFactory.GetSelfManagedRepo<ICachedC37LinkConfigRepo>();
            foreach (int i in invalidateMessage.C37SettingsRepo)
            {
                Log.Debug("Received external invalidate request: ", "C37SettingsRepo ", "PMU#", i);
                c37sRepo.InvalidateCache(i);
            }
        }

        #region IStoppable Members

        /// <summary>
        /// After Detach, GetCache returns null, so a Flush that still runs produces no event.
        /// </summary>
        public void Stop()
        {
            this.Detach();
            this._delayedUpdate.Dispose();
        }

        #endregion

        #region IProducer Members

        public event EventHandler<ProducedItemEventArgs<MustInvalidateRepoCacheDTO>> ItemProduced;

        #endregion
    }
}
