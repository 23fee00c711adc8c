/*
 * Packets handed to SaveOrUpdate are queued in an AsyncListConsumer, which calls SaveItemsNow with
 * each accumulated list. SaveItemsNow writes the list through a short-lived repository session,
 * reports the batch size and save time to a BatchSaveWatchdog, and then raises
 * BatchUpdateFinished. Queue timing and batch limits come from the logger settings, and the
 * consumer is started in the constructor, so the persister accepts packets as soon as it exists.
 * Dispose flushes and stops the consumer once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Core;
using Obtarel.Pmu.Data;
using Obtarel.Pmu.Data.Repositories;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System.Threading;
using Obtarel.Pmu.Concentrator.Logs;
using Obtarel.Pmu.Concentrator.Logs.Consumers;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Persistence
{
    /// <summary>
    /// This class collects MeasurementPackets and saves them in bulk.
    /// </summary>
    public class AsyncDataPersister : IDisposable
    {
        /// <summary>
        /// The event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<ILoggerInfo<MeasurementPacket>> BatchUpdateFinished = e => { };

        #region private fields (initalized in constructor)

        private readonly IRepoFactory _repoFactory;
        private readonly IDataStoreFactory _dataStoreFactory;
        private readonly AsyncListConsumer<MeasurementPacket> _consumer;
        private readonly BatchSaveWatchdog _batchSaveWatchdog;

        private readonly ShortLivedSessionHelper<IMeasurementPacketRepo,MeasurementPacket> _repoHelper;
        #endregion

        /// <summary>
        /// Constructs a new AsyncDataPersister which will use prefactored data repositories
        /// </summary>
        public AsyncDataPersister(IRepoFactory repoFactory, IDataStoreFactory dataStoreFactory)
        {
            _repoFactory = repoFactory;
            _dataStoreFactory = dataStoreFactory;
            _repoHelper = new ShortLivedSessionHelper<IMeasurementPacketRepo, MeasurementPacket>(_repoFactory);

            _consumer = new AsyncListConsumer<MeasurementPacket>(items =>
                                            {
                                                // we significantly boost performance by adding resolution information (SaveOrUpdateIfSmallerResolutionExists)
                                                // this way we eliminate checking of each insert if there is a better one
                                                SaveItemsNow(items);
                                            })
            {
                ItemsProducedTimeout = SettingsHelper<Obtarel.Pmu.Data.Settings>.Current.Logger.MaximumTimeBetweenFlushesInMs,
                OptimalQueueLengthForConsumer = SettingsHelper<Obtarel.Pmu.Data.Settings>.Current.Logger.MinNumberOfPacketsToEnqueueBeforeFlushing,
                MaximumNumberOfItemsToSendToProducer = Int32.MaxValue,
                ThreadPriority = ThreadPriority.Normal,
                NotifyLogWhenInnerListLargerThanMax = true
            };

            // The watchdog receives the consumer and the configured maximum batch save duration;
            // SaveItemsNow then feeds it the size and elapsed time of each save.
            _batchSaveWatchdog = new BatchSaveWatchdog(_consumer, SettingsHelper<Obtarel.Pmu.Data.Settings>.Current.Logger.MaxBatchSaveDurationInMs);

            _consumer.Start();
        }

        private bool ShouldSaveFramInfo(Int32 pmuId)
        {
            // Looks up the PMU context on each call and returns true only when the IsPowerTech
            // property bit is clear.
            var ctx = _dataStoreFactory.CreateForPmu(pmuId).PmuContext;
            return (ctx.Properties & PmuProperties.IsPowerTech) == 0;
        }

        protected void SaveItemsNow(IList<MeasurementPacket> items)
        {
            // The repository receives the whole list and ShouldSaveFramInfo as a per-PMU test. The
            // returned info goes to the watchdog first and the event second, so subscribers see
            // each batch after its limits have been updated.
            var saveinfo = _repoHelper.GetWithinSession(r => r.SaveOrUpdateIfSmallerResolutionExists(items, ShouldSaveFramInfo));

            _batchSaveWatchdog.UpdateBatchLimits(saveinfo.SavedItems.Count, saveinfo.TimeElapsedMs);
            BatchUpdateFinished(saveinfo);
        }

        public void SaveOrUpdate(MeasurementPacket packet)
        {
            // This only enqueues the packet; it is written later, as part of a batch, by
            // SaveItemsNow.
            _consumer.ConsumeItem(packet);
        }

        public void SaveOrUpdate(IEnumerable<MeasurementPacket> packets)
        {
            foreach (var packet in packets)
            {
                _consumer.ConsumeItem(packet);
            }
        }

        private volatile bool _disposed;

        #region dispose

        public void Dispose()
        {
            // The flag makes a second Dispose call return at once, so FlushAndStop runs only once.
            if (_disposed)
                return;

            _disposed = true;

            _consumer.FlushAndStop();
        }

        #endregion
    }
}
