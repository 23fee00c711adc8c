/*
 * A console edit command only raises a flag, and the reload is done by the next packet instead, on
 * the thread that delivers packets. That packet drops the device and measurement group caches for
 * this PMU, reads the device record again and copies its name and serial into the shared context.
 * Several commands that arrive before the next packet lead to one reload.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PmuState.Consumers
{
    /// <summary>
    /// When the console says a device's record was edited, drops the cached record and, with the
    /// next packet on the device's own thread, reads its name and serial number again.
    /// </summary>
    internal class PmuContextManagerHelper : IConsumer<IRawPacket>, IConsumer<DeviceInfoInvalidatedUserCommand>
    {
        private readonly PmuLog Log;
        private readonly IRepoFactory _repoFactory;
        private readonly IPmuContextInternal _context;
        /// <summary>
        /// Volatile because the command path sets it and the packet path reads and clears it.
        /// </summary>
        private volatile bool _reloadRequested;

        public PmuContextManagerHelper(IRepoFactory repoFactory, IPmuContextInternal context)
        {
            _repoFactory = repoFactory;
            _context = context;
            Log = new PmuLog(context.PmuId, log4net.LogManager.GetLogger(typeof(PmuContextManagerHelper)));
        }

        public void ConsumeItem(DeviceInfoInvalidatedUserCommand item)
        {
            _reloadRequested = true;
        }

        public void ConsumeItem(IRawPacket item)
        {
            if (!_reloadRequested)
                return;
            // Cleared before the reload starts. A command that arrives during the reload sets it
            // again and causes one more reload on a later packet, while a reload that throws is
            // not tried again.
            _reloadRequested = false;

            var pmuRepo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
            // Both caches are invalidated before the read, so GetOrCreatePmuDeviceByNetworkId
            // cannot return the cached record.
            pmuRepo.InvalidateCache(_context.PmuId);
            _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().InvalidateCache(_context.PmuId);

            var device = pmuRepo.GetOrCreatePmuDeviceByNetworkId(_context.PmuId);
            Log.Info("Device info reloaded from the database: \"", device.Name, "\", serial ", device.Serial);
            _context.Name = device.Name;
            _context.SerialNumber = device.Serial;
        }

        public void Stop()
        {
        }
    }
}
