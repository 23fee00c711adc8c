/*
 * Runs a dialog that copies the whole device flash into a file the user picks, and streams log
 * output into the troubleshooting tab. The connection combos feed a port helper whose readiness
 * enables the download button. The button asks for a target path, switches the UI into its running
 * state, then raises UserFlashDownloadRequest for the FlashDownloadController, which is given this
 * form as its IFlashDumpForm. The public callbacks move themselves onto the UI thread. Success
 * records the path, and a later FinishDownload closes the dialog with OK, leaving the path in
 * DiskFlashFileName for the caller.
 */
using log4net;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Connections.PortProviders;
using Obtarel.Log4Net;
using Obtarel.Weld.Configurator.Controllers;
using Obtarel.Weld.Configurator.Properties;
using System;
using System.Linq;
using System.Windows.Forms;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.Configurator.Forms
{
    public partial class FlashDumpForm : Form, IFlashDumpForm
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadForm));
        private readonly FlashDownloadController _controller;
        private PortDetectionFormHelper _portHelper;
        /// <summary>
        /// Raises NewLogsAvailable from a background thread, so the handler must marshal to the UI
        /// thread.
        /// </summary>
        private readonly Obtarel.Log4Net.BackgroundLogWatcher _backgroundLogWatcher = new BackgroundLogWatcher(250, null);
        /// <summary>
        /// Set only by Success and cleared by Cancel; FinishDownload closes the form only when this
        /// is true and a file name is set.
        /// </summary>
        private volatile bool _finishedSuccessfully;
        /// <summary>
        /// Character limit of the log box, 1,048,576; past it, roughly the older half of the text
        /// is dropped.
        /// </summary>
        private const int LogBufferSize = 1024 * 1024;
        /// <summary>
        /// True between StartDownload and FinishDownload; it blocks ToggleReadyStatus and turns a
        /// close attempt into a cancel request.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscriber does not
        /// throw.
        /// </summary>
        public event Action UserFlashDownloadRequest = () => { };
        public event Action UserCancelRequest = () => { };

        private readonly Obtarel.Diagnostics.ProgressUpdateHelper _progressHelper = new Obtarel.Diagnostics.ProgressUpdateHelper(2d, 10d);

        public FlashDumpForm()
        {
            InitializeComponent();

            // The port helper must exist before FinishDownload runs, because that method calls
            // ToggleReadyStatus on it.
            ConfigurePortDetection();

            CommHelper.CheckIfUsbDriverInstalled();

            ConfigureBackgroundLogWatcher();

            // Puts the controls into the idle state; DiskFlashFileName is still null here, so the
            // close branch cannot run.
            FinishDownload();

            _controller = new FlashDownloadController(this);

            _mainTabContainer.SelectedTab = tabTransfer;

            _simpleViewTransferControl.StartButtonClicked += TransferForm_StartButtonClicked;
        }

        private void LoadSettings()
        {
            try
            {
                // The stored settings are applied first and then replaced by FTDI, the first
                // device name (or empty when there is none) and the last listed baud rate.
                _portHelper.SelectedPortType = Settings.Current.PortType;
                _portHelper.SelectedPortName = Settings.Current.PortName;
                _portHelper.SelectedBaudRate = Settings.Current.BaudRate;

                _portHelper.SelectedPortType = PortType.Ftdi;
                _portHelper.SelectedPortName = Port.GetDeviceNames().FirstOrDefault().Coalesce("");
                _portHelper.SelectedBaudRate = Port.GetBaudRates().Last().ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }

        }

        private void ConfigureBackgroundLogWatcher()
        {
            _backgroundLogWatcher.NewLogsAvailable += NewLogsAvailable;
            _backgroundLogWatcher.Start();
        }

        private void NewLogsAvailable(string s)
        {
            // Log text can arrive after the form closes or before its handle exists; Invoke would
            // fail in either case.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action<string>(NewLogsAvailable), s);
                return;
            }

            try
            {
                // Example: at 1,048,600 characters the search starts at 524,300, and the text is
                // cut just after the first newline from there, so the oldest half goes and no
                // partial line remains at the top.
                if (_tbLog.TextLength > LogBufferSize)
                {
                    var text = _tbLog.Text;
                    int index = text.IndexOf('\n', _tbLog.TextLength / 2);
                    if (index < 0)
                    {
                        // With no newline after the midpoint, the cut falls at the midpoint
                        // itself.
                        index = _tbLog.TextLength / 2;
                    }

                    _tbLog.Text = text.Substring(index + 1);
                }

                // Appends by moving the caret to the end and replacing the empty selection, then
                // restores the user's caret unless auto scroll is on.
                var selectionStart = _tbLog.SelectionStart;
                _tbLog.SelectionStart = _tbLog.TextLength;
                _tbLog.SelectedText = s;
                if (_cbAutoScroll.Checked)
                {
                    _tbLog.SelectionStart = _tbLog.TextLength;
                    _tbLog.ScrollToCaret();
                }
                else
                {
                    _tbLog.SelectionStart = selectionStart;
                }
            }
            catch { }
        }

        private void ConfigurePortDetection()
        {
            // The selector binds the connection type, port, baud and TCP port controls; the port
            // helper raises ReadyToConnectChanged whenever that selection changes readiness.
            var comboHelper = new ComboConnectionSelector(Container, _cmbConnType, _cmbPortName, _cmbBaudRate, _lblBaud, _tbTcpPort);
            _portHelper = new PortDetectionFormHelper(comboHelper);
            _portHelper.ReadyToConnectChanged += portDetectionHelper_ReadyToConnectChanged;
            ToggleReadyStatus();

            LoadSettings();
        }

        public IPortProvider GetPortProvider()
        {
            return PortProviderFactory.GetPortProvider(_portHelper.SelectedPortType, _portHelper.SelectedPortName, _portHelper.SelectedBaudRate);
        }

        void portDetectionHelper_ReadyToConnectChanged(object sender, EventArgs e)
        {
            try
            {
                // With more than one FTDI device, the first whose name contains "pq" in any case
                // is chosen; if none matches, the selection stays as it was.
                if (_portHelper.ReadyToConnect && _portHelper.SelectedPortType == PortType.Ftdi && Port.GetDeviceNames().Length > 1)
                {
                    Log.Warn("More than one FTDI port found");

                    var firstPqDevice = Port.GetDeviceNames().FirstOrDefault(s => s.ToLower().Contains("pq"));
                    if (firstPqDevice != null)
                    {
                        Log.Info("Auto selected port ", firstPqDevice);
                        _portHelper.SelectedPortName = firstPqDevice;
                    }
                }
            }
            catch (Exception e1)
            {
                Log.Error(e1);
            }

            ToggleReadyStatus();
        }

        private void ToggleReadyStatus()
        { // no effect, if we are running
            // Port changes during a transfer must not re-enable the download button.
            if (_running)
            {
                return;
            }

            bool ready = _portHelper.ReadyToConnect;
            _simpleViewTransferControl.Ready = ready;
            btnFlashDownload.Enabled = ready;
        }

        protected override void OnLoad(EventArgs e)
        {
            // If a port is already usable when the form opens, the download flow starts at once
            // and begins with the save-file dialog.
            if (_portHelper.ReadyToConnect)
            {
                btnFlashDownload_Click(this, EventArgs.Empty);
            }

            base.OnLoad(e);

        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a transfer only asks for cancellation and keeps the form open; the
            // user can close it once FinishDownload has cleared _running.
            if (_running)
            {
                UserCancelRequest();
                e.Cancel = true;
                return;
            }

            Log.Info("Saving settings");

            // Settings are stored only when the close goes ahead, not when it was turned into a
            // cancel.
            Settings.Current.PortType = _portHelper.SelectedPortType;
            Settings.Current.PortName = _portHelper.SelectedPortName;
            Settings.Current.BaudRate = _portHelper.SelectedBaudRate;

            base.OnFormClosing(e);
        }

        public void StartDownload()
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action(StartDownload));
                return;
            }

            // The port selection is locked for the whole transfer, so the port in use cannot
            // change under it.
            _portHelper.Enabled = false;
            _running = true;
            _btnCancel.Visible = true;
            _advancedViewProgressBar.Visible = true;
            _simpleViewTransferControl.StartTransfer();
            _simpleViewTransferControl.IsButtonVisible = true;
            btnFlashDownload.Enabled = false;
        }

        public void FinishDownload()
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action(FinishDownload));
                return;
            }

            _simpleViewTransferControl.StopTransfer();
            _simpleViewTransferControl.IsButtonVisible = false;
            // Refreshes the first child of whichever tab is showing: the transfer control on the
            // status tab, or the log box on the troubleshooting tab.
            _mainTabContainer.SelectedTab.Controls[0].Refresh();
            _btnCancel.Visible = false;
            _advancedViewProgressBar.Visible = false;

            _running = false;
            _portHelper.Enabled = true;
            ToggleReadyStatus();

            // A successful run ends the dialog with OK here; after a cancel or a failure the form
            // stays open for another attempt.
            if (DiskFlashFileName != null && _finishedSuccessfully)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        public void SetProgress(string message, double progress)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                // BeginInvoke does not wait for the UI thread, unlike the Invoke used by the other
                // callbacks, so the thread reporting progress carries on at once.
                BeginInvoke(new Action<string, double>(SetProgress), message, progress);
                return;
            }

            // Timing data is updated only when the helper says an update is due, but the status
            // text is rewritten on every call; for example, "Reading" at 42.37 shows as "Reading
            // (42.4%)".
            if (_progressHelper.IsUpdateNecessary)
            {
                _progressHelper.UpdateProgress(progress);
            }

            _simpleViewTransferControl.SetStatusText($"{message} ({progress:0.0}%)\r\nTime remaining: {_progressHelper.TimeRemainingString} ");
        }

        public void Success(string archiveFile)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action<string>(Success), archiveFile);
                return;
            }

            DiskFlashFileName = archiveFile;
            _finishedSuccessfully = true;
        }

        public void Cancel()
        {
            // Cleared before the disposed check, so even a disposed form reports no file and no
            // success.
            DiskFlashFileName = null;
            _finishedSuccessfully = false;

            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action(Cancel));
                return;
            }

            UserCancelRequest();
        }

        public void ShowErrorMessage(string message, string title, string details)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action<string, string, string>(ShowErrorMessage), message, title, details);
                return;
            }

            ErrorMessageForm.Show(this, title, message, details);
        }

        void TransferForm_StartButtonClicked(object sender, EventArgs e)
        {
            // The transfer control shows its button only while running, so a click on it is
            // treated as a cancel request.
            if (_controller.Running)
            {
                UserCancelRequest();
            }
        }

        private void btnFlashDownload_Click(object sender, EventArgs e)
        {
            if (_controller.Running)
            {
                return;
            }

            // A dismissed save dialog leaves DiskFlashFileName null and nothing starts.
            DiskFlashFileName = GetTargetFile();
            if (DiskFlashFileName == null)
            {
                return;
            }

            // The UI enters its running state before the request event fires, so a fast controller
            // callback finds the controls already locked.
            StartDownload();

            UserFlashDownloadRequest();
        }

        private string GetTargetFile()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = Resources.RecordFlashDumpFilters;
                var dialogResult = saveFileDialog.ShowDialog();
                if (dialogResult != DialogResult.OK)
                {
                    return null;
                }

                return saveFileDialog.FileName;
            }
        }

        private void _btnCancel_Click(object sender, EventArgs e)
        {
            UserCancelRequest();
        }

        public string DiskFlashFileName { get; private set; }

        /// <summary>
        /// Turning auto scroll on jumps straight to the newest line; turning it off leaves the view
        /// where it is.
        /// </summary>
        private void _cbAutoScroll_CheckedChanged(object sender, EventArgs e)
        {
            if (_cbAutoScroll.Checked)
            {
                _tbLog.SelectionStart = _tbLog.TextLength;
                _tbLog.ScrollToCaret();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The log watcher and the controller are owned by this form, so they are disposed
                // together with it.
                _backgroundLogWatcher.Dispose();
                _controller.Dispose();
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
