/*
 * Builds the main window with three tabs and a status strip: overview panels, a per-PMU details
 * tab control, and an options page with the admin check box. It creates one MessageClient from the
 * current settings. It creates a PmuCommandsProvider, fed with firmware version lookups and the
 * admin check box state, and a MonitoringView over the tab and panel controls. The client's
 * dispatcher routes incoming message types to the view and the provider. The client starts only in
 * OnLoad, after all wiring is done, and Dispose stops the view before disposing the client.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.ManagementConsole.Controls;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;

namespace Obtarel.Pmu.ManagementConsole
{
    /// <summary>
    /// Main window: the link to the concentrator, the PMU overviews, the C37.118 output panels,
    /// the per-PMU tabs under "Details" and the options tab that enables the admin commands.
    /// </summary>
    public class MainForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainForm));

        private readonly MessageClient _client;
        /// <summary>
        /// The view is handed this wrapper rather than the provider; the provider is attached
        /// through SetImplementation before the view is built.
        /// </summary>
        private readonly PmuCommandsProviderWrapper _commandsProvider = new PmuCommandsProviderWrapper();
        private readonly TabControl _mainTabs = new TabControl { Dock = DockStyle.Fill };
        private readonly CustomTabControl _pmuTabs = new CustomTabControl { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel _pmuOverviews = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly FlowLayoutPanel _c37Panels = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoScroll = true, Height = 340 };
        private readonly ToolStripStatusLabel _linkStatus = new ToolStripStatusLabel();
        private readonly CheckBox _adminOptions = new CheckBox { Text = "Enable admin options for all PMUs", AutoSize = true, Location = new Point(10, 10) };
        private readonly MonitoringView _monitoringView;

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
            // The Fill panel is added before the bottom panel, so it docks last and takes the
            // space left above the 340-pixel C37.118 panel.
            overviewPage.Controls.Add(_c37Panels);
            var detailsPage = new TabPage("Details");
            detailsPage.Controls.Add(_pmuTabs);
            var optionsPage = new TabPage("Options");
            optionsPage.Controls.Add(_adminOptions);
            _mainTabs.TabPages.Add(overviewPage);
            _mainTabs.TabPages.Add(detailsPage);
            _mainTabs.TabPages.Add(optionsPage);
            Controls.Add(_mainTabs);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_linkStatus);
            // The strip is added after the tabs, so it docks to the bottom first and the tabs fill
            // what remains.
            Controls.Add(statusStrip);

            var settings = Settings.Current;
            _client = new MessageClient(settings.PdcMessagingIp, settings.PdcMessagingPort);
            // ShowLinkStatus handles calls from any thread, so these handlers need no marshalling
            // of their own.
            _client.Connected += c => ShowLinkStatus("Connected to " + settings.PdcMessagingIp + ":" + settings.PdcMessagingPort);
            _client.Disconnected += c => ShowLinkStatus("Not connected to " + settings.PdcMessagingIp + ":" + settings.PdcMessagingPort);
            ShowLinkStatus("Connecting to " + settings.PdcMessagingIp + ":" + settings.PdcMessagingPort);

            // Each lambda reads Settings.Current when it is invoked, so file names are taken at
            // lookup time, not at construction. R2 and RX share the PmuR2 device type, and OBTAREL
            // Link and RP share ObtarelLink. The last argument reads the admin check box on each
            // call.
            var provider = new PmuCommandsProvider(_client,
                HexFile(FlashUploadDeviceType.PmuPrimaryController, () => Settings.Current.FirmwareHexFile),
                HexFile(FlashUploadDeviceType.PmuModem, () => Settings.Current.XmcFirmwareHexFile),
                HexFile(FlashUploadDeviceType.PmuR2, () => Settings.Current.R2FirmwareHexFile),
                HexFile(FlashUploadDeviceType.PmuR2, () => Settings.Current.RXFirmwareHexFile),
                HexFile(FlashUploadDeviceType.ObtarelLink, () => Settings.Current.OBTARELLinkFirmwareHexFile),
                HexFile(FlashUploadDeviceType.ObtarelLink, () => Settings.Current.RPFirmwareHexFile),
                () => _adminOptions.Checked);
            _commandsProvider.SetImplementation(provider);
            // Connection state is passed as a delegate, so the view reads _client.IsConnected each
            // time it asks.
            _monitoringView = new MonitoringView(() => _client.IsConnected, _pmuTabs, _pmuOverviews, _c37Panels, _commandsProvider);
            // RealTimeState is registered for both the view and the provider. The view also
            // consumes three more message types and is added as a producer.
            _client.Dispatcher
                .AddConsumer<RealTimeState>(_monitoringView)
                .AddConsumer<RealTimeStateLight>(_monitoringView)
                .AddConsumer<C37118OutputStatusesDTO>(_monitoringView)
                .AddConsumer<BlockMapResponseDTO>(_monitoringView)
                .AddProducer(_monitoringView)
                .AddConsumer<RealTimeState>(provider)
                .AddConsumer(DelegateConsumer.From<UserCommandDTO>(dto =>
                {
                    // Only user commands carrying a DeviceConfigTxRxUserCommand reach the
                    // provider; every other UserCommandDTO is ignored here.
                    if (dto.Command is DeviceConfigTxRxUserCommand callback)
                        provider.ConsumeItem(callback);
                }));
        }

        /// <summary>
        /// The firmware file named by a setting, read each time a menu opens; none while the setting is empty.
        /// </summary>
        private static Func<ExtendedVersionInfo> HexFile(FlashUploadDeviceType device, Func<string> fileName)
        {
            // Each call parses the file anew. fileName is invoked twice, once for the empty check
            // and once for the parser, so both reads take the setting's value at that moment.
            return () => string.IsNullOrEmpty(fileName()) ? null : new FwVersionParser(device, fileName()).GetVersion();
        }

        private void ShowLinkStatus(string text)
        {
            Log.Info(text);
            // Logging runs on the caller's thread; only the label update is posted to the UI
            // thread. BeginInvoke returns without waiting for that update.
            if (InvokeRequired)
                BeginInvoke(new Action(() => _linkStatus.Text = text));
            else
                _linkStatus.Text = text;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Starting here, not in the constructor, means every consumer is registered before the
            // client starts.
            _client.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The view is stopped and disposed before the client it reads from.
                _monitoringView.Stop();
                _monitoringView.Dispose();
                _client.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
