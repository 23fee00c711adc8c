/*
 * Keeps a set of per-device views and output channel panels in step with real-time data that
 * arrives off the UI thread, and sends block map requests for the device whose details tab is
 * open. Full snapshots update existing device views in place, clear views missing from the
 * snapshot and queue the creation of new ones on the UI thread. Light updates only patch the last
 * full status of views that already exist. Tab selection events store a device id in a volatile
 * field, and a timer thread reads that field to decide whether to send a request. After Stop,
 * every consumer returns without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    internal class MonitoringView: IConsumer<RealTimeState>, IStoppable, IConsumer<RealTimeStateLight>, IConsumer<C37118OutputStatusesDTO>, IConsumer<BlockMapResponseDTO>, IDisposable, IProducer<BlockMapRequestDTO>
    {
        private readonly TabControl _tabsContainer;
        private readonly FlowLayoutPanel _pmuOverviewContainer;
        private readonly FlowLayoutPanel _c37118channelsContainer;
        private TooltipInteraction _interaction;
        private readonly ConcurrentDictionary<int, PmuView> _views = new ConcurrentDictionary<int, PmuView>();
        private readonly ConcurrentDictionary<int, C37118StatusPanel> _c37views = new ConcurrentDictionary<int, C37118StatusPanel>();
        private readonly IPmuCommandsProvider _commandsProvider;
        private readonly Func<bool> _isServiceRunning;
        private volatile bool _initAtLeastOnce;
        private volatile bool _stopped;
        private readonly object _lock = new object();
        /// <summary>
        /// The elapsed handler runs on the timer's thread, not the UI thread, so it only reads
        /// _currentBlockMapId and never touches controls.
        /// </summary>
        private readonly Obtarel.Timers.Timer _blockMapRefreshTimer = new Obtarel.Timers.Timer("MonitoringView_blockMapRefreshTimer", 1000, ConcurrencyMode.SkipIfRunning);
        /// <summary>
        /// Holds -1 when no device tab is shown; any value of 0 or less suppresses requests.
        /// </summary>
        private volatile int _currentBlockMapId = -1;

        public MonitoringView(Func<bool> isServiceRunning, TabControl tabsContainer, FlowLayoutPanel pmuStatusesPanel, FlowLayoutPanel c37118statuses, IPmuCommandsProvider commandsProvider)
        {
            _isServiceRunning = isServiceRunning;
            _commandsProvider = commandsProvider;
            _tabsContainer = tabsContainer;
            _pmuOverviewContainer = pmuStatusesPanel;
            _c37118channelsContainer = c37118statuses;
            _interaction = new TooltipInteraction(pmuStatusesPanel);
            _tabsContainer.SelectedIndexChanged += TabsContainer_SelectedIndexChanged;
            // The view must sit in a TabPage whose parent is a TabControl, because leaving that
            // outer "Details" tab is what stops block map requests.
            if (_tabsContainer.Parent == null || !(_tabsContainer.Parent.Parent is TabControl))
            {
                throw new InvalidOperationException("PMU details tabs must be docked inside a parent tabpage");
            }
            (_tabsContainer.Parent.Parent as TabControl).SelectedIndexChanged += ParentTabsContainer_SelectedIndexChanged;

            _blockMapRefreshTimer.Elapsed += BlockMapRefreshTimer_Elapsed;
            _blockMapRefreshTimer.Start();
        }

        private void BlockMapRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The volatile field is read once, so the check and the request use the same id even
            // if the UI thread changes it in between.
            var id = _currentBlockMapId;
            if (_stopped || id <= 0) return;
            ItemProduced?.Invoke(this, new ProducedItemEventArgs<BlockMapRequestDTO>(new BlockMapRequestDTO(id)));
        }

        /// <summary>
        /// Device tabs carry their device id as a boxed int in Tag; no selection, a null Tag or a
        /// non-int Tag gives -1, which stops requests.
        /// </summary>
        private void TabsContainer_SelectedIndexChanged(object sender, EventArgs e)
        {
            var deviceId = -1;
            TabPage tab = _tabsContainer.SelectedTab;
            if (tab != null && tab.Tag != null)
            {
                object tag = tab.Tag;
                if (tag is int) deviceId = (int)tag;
            }

            _currentBlockMapId = deviceId;
        }

        private void ParentTabsContainer_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_tabsContainer.Parent == null) return;
            var parentTabs = _tabsContainer.Parent.Parent as TabControl;
            if (parentTabs == null) return;
            var tab = parentTabs.SelectedTab;
            // Selecting any other outer tab stops requests; returning to "Details" re-reads the
            // inner selection so requests resume for the device shown.
            if (tab.Text != "Details")
            {
                _currentBlockMapId = -1;
                return;
            }

            TabsContainer_SelectedIndexChanged(_tabsContainer, EventArgs.Empty);
        }

        /// <summary>
        /// A full snapshot: for example, with views for devices 1 and 2 and a snapshot holding 2
        /// and 3, view 2 is updated, view 1 gets Update(null) and a view for 3 is queued for
        /// creation.
        /// </summary>
        public void ConsumeItem(RealTimeState state)
        {
            if (_stopped) return;
            var newViews = new List<StatusData>();
            var receivedStatuses = new HashSet<int>();
            // When the service is not running, no ids are recorded, so every existing view is
            // updated with null.
            if (_isServiceRunning())
            {
                foreach (var s in state.Statuses)
                {
                    receivedStatuses.Add(s.DeviceId);
                    var view = _views.GetOrDefault(s.DeviceId);
                    if (view == null)
                    {
                        newViews.Add(s);
                    }
                    else
                    {
                        view.Update(s);
                    }
                }
            }

            foreach (var v in _views.Select(k => k.Value).Where(v => !receivedStatuses.Contains(v.DeviceId)))
            {
                v.Update(null);
            }
            if (newViews.Count > 0)
            {
                CreateViews(newViews);
            }
        }

        /// <summary>
        /// Channel panels are keyed by SourceId. Known sources get their status set on the calling
        /// thread and unknown ones are created in a batch.
        /// </summary>
        public void ConsumeItem(C37118OutputStatusesDTO state)
        {
            if (_stopped) return;
            var newViews = new List<C37118OutputChannelsStatusDTO>();
            foreach (var s in state.Channels)
            {
                int source = s.SourceId;
                var view = _c37views.GetOrDefault(source);
                if (view == null)
                {
                    newViews.Add(s);
                }
                else
                {
                    view.SetStatus(s);
                }
            }
            if (newViews.Count > 0)
            {
                CreateC37Views(newViews);
            }
        }

        private void CreateC37Views(List<C37118OutputChannelsStatusDTO> newViews)
        {
            if (_c37118channelsContainer.InvokeRequired)
            {
                // Invoke blocks the caller until the panels exist, unlike device views, which are
                // posted with BeginInvoke.
                _c37118channelsContainer.Invoke(new Action<List<C37118OutputChannelsStatusDTO>>(CreateC37Views), newViews);
                return;
            }

            try
            {
                // Tooltips stay off while panels are added, and the finally block turns them back
                // on even if a panel constructor throws.
                _interaction.Enabled = false;
                foreach (var v in newViews)
                {
                    _c37views.GetOrAddSafe(_c37views, v.SourceId, () =>
                    {
                        // The factory both builds the panel and adds it to the container, so a
                        // control is added only when the factory runs.
                        var panel = new C37118StatusPanel(v, _interaction);
                        _c37118channelsContainer.Controls.Add(panel);
                        return panel;
                    });
                }
            }
            finally
            {
                _interaction.Enabled = true;
            }
        }

        /// <summary>
        /// Light updates never create views: devices without a view, or without a previous full
        /// status, are skipped until a full snapshot arrives.
        /// </summary>
        public void ConsumeItem(RealTimeStateLight state)
        {
            if (_stopped) return;
            foreach (var s in state.Statuses)
            {
                int id = s.DeviceId;
                var view = _views.GetOrDefault(id);
                if (view == null) continue;
                var status = view.PreviousStatus;
                if (status == null) continue;
                status.LastPacket = s.Packet;
                status.CurrentMode = s.CurrentMode;
                status.IsFrameRequestActive = s.IsFrameRequestActive;
                status.TimeOfLastNewPacket = s.TimeOfLastNewPacket;
                status.TimeOfLastOldPacket = s.TimeOfLastOldPacket;
                view.Update(status);
            }
        }

        public void ConsumeItem(BlockMapResponseDTO block)
        {
            if (_stopped) return;
            var view = _views.GetOrDefault(block.DeviceId);
            // A response is applied to whichever device it names, even if the user has since
            // switched tabs.
            if (view == null || view.BlockMap == null) return;
            view.BlockMap.MapView = block
                .ToRangeMapView();
        }

        public event EventHandler<ProducedItemEventArgs<BlockMapRequestDTO>> ItemProduced;

        private void CreateViewsUi(List<StatusData> newDevices)
        {
            // If another batch is already being created, for example one re-entered through
            // Application.DoEvents, this batch is dropped. Its devices still have no view, so the
            // next snapshot queues them again.
            if (!_viewCreateFlag.TryAcquire()) return;
            _interaction.Enabled = false;
            try
            {
                _pmuOverviewContainer.SuspendLayout();
                foreach (var s in newDevices)
                {
                    // The factory builds the shared context menu manager, overview panel and
                    // PmuView together, and the returned view then gets this status whether it is
                    // new or already existed.
                    _views.GetOrAddSafe(_viewCreateLock, s.DeviceId, id =>
                    {
                        var contextMenuManager = new PmuContextMenuManager(id, _commandsProvider);
                        var overview = new PmuOverviewPanel(id, s.DeviceName, _interaction, _interaction, contextMenuManager);
                        return new PmuView(s.DeviceId, _interaction, _tabsContainer, _pmuOverviewContainer, overview, contextMenuManager);
                    }).Update(s);
                }
            }
            finally
            {
                // The flag is released before DoEvents, so a queued batch pumped there can
                // proceed.
                _viewCreateFlag.Release();
                _pmuOverviewContainer.ResumeLayout();
                _pmuOverviewContainer.PerformLayout();
                Application.DoEvents();
                // Only the first batch delays re-enabling tooltips by one second on a pool thread.
                // Later batches re-enable them at once.
                if (!_initAtLeastOnce)
                {
                    _initAtLeastOnce = true;
                    // allows to make sure all the graphs data is already loaded
                    // to re-enable tooltips
                    ThreadPool.QueueUserWorkItem(s =>
                    {
                        // Checking _stopped both before and after the sleep means a view stopped
                        // during the wait does not turn tooltips back on.
                        if (!_stopped)
                        {
                            Thread.Sleep(1000);
                        }
                        if (!_stopped)
                        {
                            _interaction.Enabled = true;
                        }
                    });
                }
                else 
                {
                    _interaction.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Guards CreateViewsUi against re-entry on the UI thread.
        /// </summary>
        SyncFlag _viewCreateFlag = new SyncFlag();
        readonly object _viewCreateLock = new object();

        private void CreateViews(List<StatusData> newDevices)
        {
            // The creation is posted without waiting, so the thread delivering snapshots is not
            // blocked by UI work.
            _tabsContainer.BeginInvoke(new Action<List<StatusData>>(CreateViewsUi), newDevices);
        }

        public void Stop()
        {
            // Only the flag is set. The timer keeps firing, but its handler, the consumers and the
            // delayed tooltip enable check this flag.
            _stopped = true;
        }

        ~MonitoringView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both Dispose() and the finalizer end here; only Dispose() also disposes the timer and
        /// detaches the tab handlers, and either path disposes the tooltip interaction.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _blockMapRefreshTimer.Dispose();
                _tabsContainer.SelectedIndexChanged -= TabsContainer_SelectedIndexChanged;
                var parentTabs = _tabsContainer.Parent == null ? null : _tabsContainer.Parent.Parent as TabControl;
                if (parentTabs != null) parentTabs.SelectedIndexChanged -= ParentTabsContainer_SelectedIndexChanged;
            }
            _interaction.Dispose();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(MonitoringView));
    }
}
