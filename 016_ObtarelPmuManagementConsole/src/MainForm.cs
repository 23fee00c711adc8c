using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.ManagementConsole.Controls;
using Obtarel.Pmu.Remoting;

namespace Obtarel.Pmu.ManagementConsole
{
    /// <summary>
    /// Main window: the link to the concentrator, the PMU overviews, the C37.118 output panels and
    /// the per-PMU tabs under "Details".
    /// </summary>
    public class MainForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainForm));

        private readonly MessageClient _client;
        private readonly PmuCommandsProviderWrapper _commandsProvider = new PmuCommandsProviderWrapper();
        private readonly TabControl _mainTabs = new TabControl { Dock = DockStyle.Fill };
        private readonly CustomTabControl _pmuTabs = new CustomTabControl { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel _pmuOverviews = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly FlowLayoutPanel _c37Panels = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoScroll = true, Height = 150 };
        private readonly ToolStripStatusLabel _linkStatus = new ToolStripStatusLabel();

        public MainForm()
        {
            Text = "PMU Management Console";
            Size = new Size(1200, 800);
            var images = new ImageList();
            images.Images.Add("Online", new Bitmap(16, 16));
            images.Images.Add("Offline", new Bitmap(16, 16));
            _pmuTabs.ImageList = images;
            _pmuTabs.DisplayStyleProvider = new PmuTabStyleProvider(_pmuTabs);

            var overviewPage = new TabPage("Overview");
            overviewPage.Controls.Add(_pmuOverviews);
            overviewPage.Controls.Add(_c37Panels);
            var detailsPage = new TabPage("Details");
            detailsPage.Controls.Add(_pmuTabs);
            _mainTabs.TabPages.Add(overviewPage);
            _mainTabs.TabPages.Add(detailsPage);
            Controls.Add(_mainTabs);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_linkStatus);
            Controls.Add(statusStrip);

            var settings = Settings.Current;
            _client = new MessageClient(settings.PdcMessagingIp, settings.PdcMessagingPort);
            _client.Connected += c => ShowLinkStatus("Connected to " + settings.PdcMessagingIp + ":" + settings.PdcMessagingPort);
            _client.Disconnected += c => ShowLinkStatus("Not connected to " + settings.PdcMessagingIp + ":" + settings.PdcMessagingPort);
            ShowLinkStatus("Connecting to " + settings.PdcMessagingIp + ":" + settings.PdcMessagingPort);
        }

        private void ShowLinkStatus(string text)
        {
            Log.Info(text);
            if (InvokeRequired)
                BeginInvoke(new Action(() => _linkStatus.Text = text));
            else
                _linkStatus.Text = text;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _client.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _client.Dispose();
            base.OnFormClosed(e);
        }
    }
}
