/*
 * Builds and maintains the UI for one PMU device, identified by DeviceId. The constructor places
 * an overview panel and a tab page in id order, even when devices arrive out of order. It nests a
 * tab control inside the page whose single Comm Map tab creates its BlockMap only on first focus.
 * Update then feeds StatusData into the overview and flips the tab's ImageKey between Online and
 * Offline on connection changes. The UI change is marshalled to the control's thread when needed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.Remoting;
using Obtarel.WinForms.Controls;

namespace Obtarel.Pmu.ManagementConsole.Controls {
public class PmuView {
    private readonly PmuLog Log;
    private readonly IUpdateTimer _updateTimer;
    private readonly IPmuContextMenuManager _ctxMenuManager;
    public int DeviceId { get; private set; }
    public TabControl ParentTabsContainer { get; private set; }
    public TabPage TabPage { get; private set; }
    public BlockMap<PacketInfo> BlockMap { get; set; }
    public PmuOverviewPanel Overview { get; set; }
    public PmuView(int id,
                   IUpdateTimer updateTimer,
                   TabControl tabsContainer,
                   FlowLayoutPanel flowLayoutPanel,
                   PmuOverviewPanel pmuOverviewPanel,
                   IPmuContextMenuManager ctxMenuManager) {

        // ctxMenuManager is not in this check; the right-click handlers call it directly.
        ObjectExt.ThrowIfNull(updateTimer, tabsContainer, flowLayoutPanel, pmuOverviewPanel);

        _updateTimer = updateTimer;
        _ctxMenuManager = ctxMenuManager;
        ParentTabsContainer = tabsContainer;
        DeviceId = id;
        Log = new PmuLog(id, "PmuView");
        Overview = pmuOverviewPanel;
        Overview.Tag = id;
        var layoutIndex = 0;
        var indexFound = false;
        // Finds the first panel whose int Tag exceeds id; e.g. with tags 3 and 7 and id 5, the
        // panel tagged 7 sits at index 1, so the new panel is moved there, giving 3, 5, 7.
        for (var i = 0; i < flowLayoutPanel.Controls.Count; i++) {
            if (flowLayoutPanel.Controls[i].Tag is int
                && ((int)flowLayoutPanel.Controls[i].Tag) > id) {
                layoutIndex = flowLayoutPanel.Controls.GetChildIndex(flowLayoutPanel.Controls[i]);
                indexFound = true;
                break;
            }
        }
        flowLayoutPanel.Controls.Add(Overview);
        if (indexFound) {    // we have to inert this Overview in a specific place, since PDCs might come in out of order...
            flowLayoutPanel.Controls.SetChildIndex(Overview, layoutIndex);
        }
        TabPage = new TabPage();
        TabPage.Tag = id;
        layoutIndex = 0;
        // Counts pages until the first whose int Tag exceeds id, so the new page goes just before
        // it; pages with a non-int Tag count as coming earlier.
        for (var i = 0; i < ParentTabsContainer.TabPages.Count; i++) {
            if ((ParentTabsContainer.TabPages[i].Tag is int) && ((int)ParentTabsContainer.TabPages[i].Tag) > id) {
                break;
            }
            layoutIndex++;
        }
        ParentTabsContainer.TabPages.Insert(layoutIndex, TabPage);
        var newTabControl = new CustomTabControl();
        newTabControl.DisplayStyleProvider = new TabStyleAngledProvider(newTabControl);
        newTabControl.ItemSize = new System.Drawing.Size(30, 30);
        TabPage.Controls.Add(newTabControl);
        TabPage.MouseClick += TabPage_MouseClick;
        newTabControl.Dock = DockStyle.Fill;
        var blockTab = new TabPage(System.String.Format("PMU#{0} Comm Map", DeviceId));
        blockTab.BackColor = TabPage.BackColor;
        blockTab.BackColor = TabPage.BackColor;
        blockTab.Controls.Add(BlockMap);

        TabPage.GotFocus += (s, e) => BlockTab_GotFocus(blockTab, EventArgs.Empty);
        blockTab.GotFocus += BlockTab_GotFocus;
        blockTab.Enter += BlockTab_GotFocus;
        // The Comm Map is built whenever this device's page becomes visible, whether through this
        // container's selection or the outer tab control's.
        EventHandler selectedIndexChanged = delegate {
            if (ParentTabsContainer.SelectedTab == TabPage) {
                BlockTab_GotFocus(blockTab, EventArgs.Empty);
            }
        };
        ((ParentTabsContainer.Parent as TabPage).Parent as TabControl).SelectedIndexChanged += selectedIndexChanged;
        ParentTabsContainer.SelectedIndexChanged += selectedIndexChanged;
        ParentTabsContainer.GotFocus += selectedIndexChanged;

        newTabControl.TabPages.Add(blockTab);
        TabPage.Text = DeviceId.ToString();
        // Each page starts as Offline, matching the false starting value of _tabConnected.
        TabPage.ImageKey = "Offline";
    }

    private void BlockTab_GotFocus(object sender, EventArgs e) {
        var parent = (TabPage)sender;
        // A null Tag marks a page whose BlockMap has not been built yet, so repeated focus events
        // create it only once.
        if (parent.Tag == null) {
            parent.Tag = new object();
            BlockMap = new BlockMap<PacketInfo>(new PacketMapRenderer()) {
                DimIfNotUpdatedRecently = true
            };
            parent.Controls.Add(BlockMap);
            BlockMap.Dock = DockStyle.Fill;
            BlockMap.MouseClick += BlockMap_MouseClick;
        }
    }

    private void TabPage_MouseClick(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Right) {
            return;
        }
        _ctxMenuManager.ShowMenu(TabPage, e);
    }
    private void BlockMap_MouseClick(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Right) {
            return;
        }
        // The lambda is handed to the menu manager so the GuiContext is built from the click
        // location when the manager asks for it.
        _ctxMenuManager.ShowMenu(BlockMap, e, () => {
            var c = BlockMap.GetCounterAtMousePosition(e.Location);
            // A counter above zero is treated as the mouse being over the map.
            var isMouseOnMap = c > 0;
            return new GuiContext {
                MouseLocation = e.Location,
                CounterAtLocation = (uint)c,
                IsMouseHoveringMap = isMouseOnMap
            };
        });
    }

    private volatile bool _tabConnected = false;
    private volatile StatusData _prevStatus = null;
    public StatusData PreviousStatus { get { return _prevStatus; } }
    public void Update(StatusData status) {
        // A null status means no fresh data, so the last known status is reused and marked Offline
        // in place. This turns the tab Offline through UpdateTabName; with no earlier status there
        // is nothing to show.
        if (status == null) {
            var lastStatus = _prevStatus;
            if (lastStatus == null) {
                return; // we have had nothing sent for this device...
            }
            status = _prevStatus;
            status.CurrentMode = PmuMode.Offline;
        }
        // Statuses for other devices return here before _prevStatus is touched, so they never
        // replace this device's last status.
        if (status.DeviceId != DeviceId) { // ignore off-target statuses...
            return;
        }
        Overview.PmuStatus = status;
        UpdateTabName(status);
        _prevStatus = status;
    }
    private void UpdateTabConnectedStatusUi(bool connected) {
        TabPage.ImageKey = connected ? "Online" : "Offline";
    }
    private void UpdateTabName(StatusData current) {
        bool isConnected = IsConnected(current);
        // Only a change in connection state reaches the UI, so repeated statuses with the same
        // state cost nothing.
        if (_tabConnected == isConnected) {
            return;
        }
        _tabConnected = isConnected;
        // The InvokeRequired check lets Update run off the UI thread; BeginInvoke queues the
        // ImageKey change without waiting for it.
        if (TabPage.InvokeRequired) {
            TabPage.BeginInvoke(new Action<bool>(UpdateTabConnectedStatusUi), isConnected);
        } else {
            UpdateTabConnectedStatusUi(isConnected);
        }
    }
    private bool IsConnected(StatusData status) {
        return status != null && status.IsConnected();
    }
}
}
