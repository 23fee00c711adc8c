/*
 * Tracks communication status for the individual PMU cells carried inside a parent PDC stream.
 * CompositeCellStatusMonitor takes batches of raw packets and creates one CellStatusMonitor per
 * PmuId on that id's first real-time packet. It forwards each real-time packet to that monitor,
 * and stops and drops the monitor when a non-real-time packet for the same id arrives. Each
 * CellStatusMonitor keeps its own PMU context, statistics and comm status from the data store and
 * feeds them through a PmuStatusMonitor. Stopping the composite stops every live cell monitor, and
 * each of those marks its cell Disconnected.
 */
using System.Collections.Generic;

using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.PacketTracking.Consumers;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.Waveforms.Consumers;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.C37_118
{
    /// <summary>
    /// Per-cell status tracker; one exists per PmuId for as long as that cell keeps sending
    /// real-time packets.
    /// </summary>
    class CellStatusMonitor : IConsumer<IRawPacket>, IStoppable
    {
        private readonly IPmuContextInternal _pmuCtx;
        private readonly PmuStatusMonitor _statusMonitor;
        /// <summary>
        /// Builds the cell's state from the store for pmuId, which must be an IDataStoreInternal
        /// for the following calls to work. The PmuStatusMonitor gets dummy packet, export,
        /// waveform and command collaborators, so only its context, statistics and comm status are
        /// real.
        /// </summary>
        public CellStatusMonitor(IDataStoreFactoryInternal storeFactory, int pmuId)
        {
            var store = storeFactory.CreateForPmu(pmuId) as IDataStoreInternal;

            // Statistics and comm status
            IPmuStatisticsInternal stats = store.GetOrCreateInstance<IPmuStatisticsInternal>();
            ICommStatusInternal commStatus = store.GetOrCreateInstance<ICommStatusInternal>();
            _pmuCtx = store.GetOrCreateInstance<IPmuContextInternal>();
            _pmuCtx.SetDeviceIsC37118_generic();

            // monitor
            _statusMonitor = new PmuStatusMonitor(_pmuCtx, stats, commStatus, DummyPacketMonitor.Instance, DummyExportRequestManager.Instance,
                DummyWaveformDownloader.Instance, new DummyCommandDispatcher());
        }

        public void ConsumeItem(IRawPacket packet)
        {
            // A packet arriving while the cell is not Running, for example after Stop set it to
            // Disconnected, switches it back to Running and re-marks the device type before the
            // packet is counted.
            if (_pmuCtx.CurrentMode != PmuMode.Running)
            {
                _pmuCtx.ChangeCurrentMode(PmuMode.Running, "Received first valid frame");
                _pmuCtx.SetDeviceIsC37118_generic();
            }
            _statusMonitor.ConsumeItem(packet);
        }

        public void Stop()
        {
            _pmuCtx.ChangeCurrentMode(PmuMode.Disconnected, "Parent PDC link disconnected");
            _statusMonitor.Stop();
        }
    }

    class CompositeCellStatusMonitor : IConsumer<List<IRawPacket>>, IStoppable
    {
        private readonly IDataStoreFactoryInternal _storeFactory;
        private readonly IPmuContext _pdcContext;

        /// <summary>
        /// Volatile so ConsumeItem can skip batches without taking the lock once Stop has begun.
        /// </summary>
        private volatile bool _stopping;
        private readonly TimedLock _lock = new TimedLock(typeof(CompositeCellStatusMonitor));

        private readonly Dictionary<int, CellStatusMonitor> _cellMonitors = new Dictionary<int, CellStatusMonitor>();

        public CompositeCellStatusMonitor(IDataStoreFactoryInternal storeFactory, IPmuContext pdcCtx)
        {
            _storeFactory = storeFactory;
            _pdcContext = pdcCtx;
        }

        public void ConsumeItem(List<IRawPacket> packets)
        {
            if (_stopping)
                return;

            using (_lock.Acquire(null, null, "ConsumeItem"))
            {
                foreach (var packet in packets)
                {
                    // Example for PmuId 5 receiving real-time, real-time, non-real-time,
                    // real-time: a monitor is created and fed twice, then stopped and removed,
                    // then a fresh monitor is created for the last packet.
                    if (packet.Status.IsRealTime())
                    {
                        CellStatusMonitor monitor = null;
                        if (!_cellMonitors.TryGetValue(packet.PmuId, out monitor))
                        {
                            monitor = new CellStatusMonitor(_storeFactory, packet.PmuId);
                            _cellMonitors[packet.PmuId] = monitor;
                        }

                        monitor.ConsumeItem(packet);
                    }
                    else
                    {
                        CellStatusMonitor monitor = null;
                        if (_cellMonitors.TryGetValue(packet.PmuId, out monitor))
                        {
                            monitor.Stop();
                            _cellMonitors.Remove(packet.PmuId);
                        }
                    }
                }
            }
        }

        public void Stop()
        {
            if (_stopping)
                return;
            lock (_lock)
            {
                // Re-checked under the lock so that when two callers race, only the first stops
                // and clears the monitors.
                if (_stopping)
                    return;
                _stopping = true;

                foreach (var cellMonitor in _cellMonitors)
                {
                    cellMonitor.Value.Stop();
                }

                _cellMonitors.Clear();
            }
        }
    }
}
