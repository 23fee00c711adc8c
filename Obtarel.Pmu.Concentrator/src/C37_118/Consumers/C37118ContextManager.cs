/*
 * Keeps the PMU context's mode in step with what arrives on a C37.118 connection. The first data,
 * configuration or header frame received while not Running switches the context to Running. Stop
 * sets Disconnected, and a user disconnect command sets DisconnectedManual. Every change goes
 * through ChangeCurrentMode, which also raises ContextModeChanged. Configuration frames also
 * update the per-cell contexts in the data store unless custom PMU names are enabled in settings.
 */
using System;
using log4net;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Consumers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Core;

namespace Obtarel.Pmu.Concentrator.C37_118.Consumers
{
    class C37118ContextManager : IPmuContextManager, IStoppable, IConsumer<DataFrame>, IConsumer<ConfigurationFrame>, IConsumer<HeaderFrame>, IConsumer<DisconnectUserCommand>
    {
        private readonly IPmuContextInternal _context;
        private readonly IRepoFactory _repoFactory;
        private readonly IDataStoreFactoryInternal _storeFactory;
        public IPmuContext PmuContext => _context;

        public C37118ContextManager(IPmuContextInternal pmuContext, IRepoFactory repoFactory, IDataStoreFactoryInternal storeFactory)
        {
            _repoFactory = repoFactory;
            _storeFactory = storeFactory;
            _context = pmuContext;
            _context.SetDeviceIsC37118_generic();
        }

        /// <summary>
        /// Raises ContextModeChanged after every call, without checking whether the mode actually
        /// differed.
        /// </summary>
        private void ChangeCurrentMode(PmuMode pmuMode, string reason)
        {
            _context.ChangeCurrentMode(pmuMode, reason);
            OnContextModeChanged(pmuMode);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(C37118ContextManager));

        /// <summary>
        /// Raised when <see cref="PmuContext"/>.ContextModeChanged.
        /// </summary>
        [System.ComponentModel.Description("Raised when ContextModeChanged.")]
        public event EventHandler<ContextChangeEventArgs> ContextModeChanged;

        protected virtual void OnContextModeChanged(PmuMode mode)
        {
            ContextModeChanged?.Invoke(this, new ContextChangeEventArgs(_context, mode));
        }

        /// <summary>
        /// Raised when <see cref="PmuContext"/>.ValidPmuDeviceConnected.
        /// </summary>
        [System.ComponentModel.Description("Raised when ValidPmuDeviceConnected.")]
        public event EventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected;
        protected virtual void OnValidPmuDeviceConnected()
        {
            // Reports the context's current mode, not a mode passed in.
            ValidPmuDeviceConnected?.Invoke(this, new ContextChangeEventArgs(_context, _context.CurrentMode));
        }

        public void Stop()
        {
            ChangeCurrentMode(PmuMode.Disconnected, $"{nameof(C37118ContextManager)} was stopped");
        }

        public void ConsumeItem(DataFrame item)
        {
            if (_context.CurrentMode != PmuMode.Running)
            {
                ChangeCurrentMode(PmuMode.Running, "Received first data frame");
            }
        }

        public void ConsumeItem(ConfigurationFrame item)
        {
            if (_context.CurrentMode != PmuMode.Running)
            {
                // The mode switch runs before the settings update, so the first configuration
                // frame both starts the context and applies the cell settings.
                ChangeCurrentMode(PmuMode.Running, "Received first cfg frame");
            }
            if (!SettingsHelper<Settings>.Current.C37118.UseCustomPmuNames)
                UpdatePmuSettings(item);
        }

        /// <summary>
        /// Each configuration cell's SourceId selects that cell's own context in the data store,
        /// created if absent.
        /// </summary>
        private void UpdatePmuSettings(ConfigurationFrame item)
        {
            foreach (var cfg in item.ConfigurationCells)
            {
                var ctx = _storeFactory.CreateForPmuInternal(cfg.SourceId).GetOrCreateInstance<IPmuContextInternal>();
                string name = cfg.StationName;
                var coord = cfg.Coordinates;
                // Location is set only when both latitude and longitude are present. A null
                // station name falls back to Cell#<SourceId>, for example Cell#12.
                if (coord.Longitude.HasValue && coord.Latitude.HasValue)
                {
                    var location = new GpsLocation(name ?? $"Cell#{cfg.SourceId}", (double)coord.Latitude.Value, (double)coord.Longitude.Value);
                    ctx.GpsLocation = location;
                }
                // Device type is marked for every cell, whether or not a location was set.
                ctx.SetDeviceIsC37118_generic();
            }
        }

        public void ConsumeItem(HeaderFrame item)
        {
            if (_context.CurrentMode != PmuMode.Running)
            {
                ChangeCurrentMode(PmuMode.Running, "Received first header frame");
            }
        }

        public void ConsumeItem(DisconnectUserCommand item)
        {
            // Runs unconditionally, even when the context is already disconnected.
            ChangeCurrentMode(PmuMode.DisconnectedManual, "User disconnected through GUI");
        }
    }
}
