using System;
using Obtarel.Collections;
using Obtarel.Connections;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>Reinitializes database tables and cached information used to track missing packets, range qualities, SD usage, etc.</summary>
    internal class OfflineFrameInfoReinit
    {
        /// <summary>
        /// Wipes every tracked-packet store for one device: missing ranges, SD counters, in-memory
        /// packet map, and frame info rows.
        /// </summary>
        private readonly IRepoFactory _repoFactory;
        private readonly IDataStoreFactory _dataStoreFactory;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(OfflineFrameInfoReinit));


        /// <summary>Constructor for a request.</summary>
        /// <param name="repoFactory">Repo factory.</param>
        /// <param name="dataStoreFactory">Factory for DataStore instances.</param>
        public OfflineFrameInfoReinit(IRepoFactory repoFactory, IDataStoreFactory dataStoreFactory)
        {
            _repoFactory = repoFactory;
            _dataStoreFactory = dataStoreFactory;
        }

        /// <summary>Runs the request</summary>
        /// <param name="pmuId"></param>
        public void Reinit(int pmuId)
        {
            try
            {
                Log.Warn("Map reinit requested for pmu " + pmuId);

                // a) Warn if the device is still online.
                var store = _dataStoreFactory.CreateForPmu(pmuId) as IDataStoreInternal;
                var ctx = store.PmuContext;
                // Only logs; the reset still runs while the device is online.
                if (ctx.IsOnline())
                {
                    Log.Warn("Device is online, this is unexpected");
                }

                // b) Clear all missing ranges
                Log.Warn("Clearing missing ranges lists...");
                var ranges = store.GetOrCreateInstance<IMissingRangesInternal>().GetSources();
                foreach (var range in ranges)
                {
                    range.Map.Clear();
                }

                // c) Clear frame counters and gap memory tracker
                Log.Warn("Clearing SD info...");
                // Dummy dispatcher so resetting sends no command to the device.
                var sdMem = new SdMemoryTracker(ctx, new DummyCommandDispatcher(), store.GetOrCreateInstance<ISdMemoryStatusInternal>());
                sdMem.Reset();

                // d) Clear packet map in memory
                Log.Warn("Clearing map...");
                store.GetOrCreateInstance<IPacketInfoMapInternal>().PacketMap.Clear();

                // e) Clear Frame Info database
                Log.Warn("Dropping frame info database...");
                // Database is cleared last, after the in-memory state.
                using (var session = _repoFactory.OpenSession())
                    session.GetRepo<Entities.RepoInterfaces.IFrameInfoRepo>().ClearRepoForPmuId(pmuId);


                Log.Warn("Success");
            }
            catch(Exception e)
            {
                // Any failure stops the remaining steps, leaving earlier ones already applied; the
                // exception is logged, not rethrown.
                Log.Error(e);
            }
        }
    }
}
