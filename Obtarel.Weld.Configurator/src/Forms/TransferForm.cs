/*
 * Drives a transfer dialog whose actual work is done by a TransferController built from the
 * supplied FSM factory; the form only gathers input, manages UI state and relays user intent
 * through the UserStartRequest and UserCancelRequest events. The controller reports back through
 * StartDownload, SetProgress, Success, Cancel, ShowErrorMessage and FinishDownload, each of which
 * marshals itself onto the UI thread before touching controls. A run begins in
 * btnFlashDownload_Click, which obtains input, switches the UI to busy and raises
 * UserStartRequest. When FinishDownload runs after Success has stored a result, the dialog closes
 * with DialogResult.OK. Port selection lives in a PortDetectionFormHelper whose readiness drives
 * the start controls, and a background log watcher streams log text into the troubleshooting tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Connections;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Diagnostics;
using Obtarel.Log4Net;
using Obtarel.WinForms.Controls;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.Configurator.Forms
{
    public partial class TransferForm : Form, ITransferForm
    {
        public TransferForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fsmGetter">Function that returns a FSM that will perform the download</param>
        /// <param name="inputGetter">Function that provides the data to be written to the device</param>
        public TransferForm(Func<IPortProvider, object, Async.ICancellableFSM<object>> fsmGetter, Func<object> inputGetter) : this()
        {
            // Must run first: it creates _portHelper, which ToggleReadyStatus, LoadSettings and
            // FinishDownload all read.
            ConfigurePortDetection();
            CommHelper.CheckIfUsbDriverInstalled();
            ConfigureBackgroundLogWatcher();
            // Puts the controls into the idle state; _running, _finishedSuccessfully and
            // OperationOutput are still false and null here, so it cannot close the form.
            FinishDownload();
            _controller = new Controllers.TransferController(this, fsmGetter);
            _inputGetter = inputGetter;
            _mainTabContainer.SelectedTab = tabTransfer;
            _simpleViewTransferControl.StartButtonClicked += TransferForm_StartButtonClicked;
        }

        private void LoadSettings()
        {
            // The stored settings are applied first, then replaced by the Ftdi port type, the
            // first Ftdi device name and the last Ftdi baud rate, so those are what the helper
            // ends up with.
            try
            {
                _portHelper.SelectedPortType = Weld.Configurator.Settings.Current.PortType;
                _portHelper.SelectedPortName = Weld.Configurator.Settings.Current.PortName;
                _portHelper.SelectedBaudRate = Weld.Configurator.Settings.Current.BaudRate;
                _portHelper.SelectedPortType = PortType.Ftdi;
                _portHelper.SelectedPortName = Obtarel.Connections.Ports.Ftdi.Port.GetDeviceNames().FirstOrDefault().Coalesce("");
                _portHelper.SelectedBaudRate = Obtarel.Connections.Ports.Ftdi.Port.GetBaudRates().Last().ToString();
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

        /// <summary>
        /// Called by the watcher, possibly off the UI thread; returning when the handle is missing
        /// avoids Invoke on a form not yet shown or already closed.
        /// </summary>
        private void NewLogsAvailable(string s)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                Invoke(new Action<string>(NewLogsAvailable), new object[] {s});
                return;
            }
            try
            {
                // Once the box holds more than LogBufferSize (1,048,576) characters, the older
                // half is dropped at a line boundary: with 1,100,000 characters and the first
                // newline after 550,000 at 550,040, text from 550,041 onward is kept. With no
                // newline past the midpoint, the cut falls at the midpoint itself.
                if (_tbLog.TextLength > LogBufferSize)
                {
                    var oldText = _tbLog.Text;
                    var index = oldText.IndexOf('\n', _tbLog.TextLength/2);
                    if (index < 0)
                        index = _tbLog.TextLength/2;
                    _tbLog.Text = oldText.Substring(index + 1);
                }
                // Appending through SelectedText at the end avoids reassigning the whole text; the
                // caret is then either moved to the end and scrolled, or put back where the user
                // left it.
                var oldSel = _tbLog.SelectionStart;
                _tbLog.SelectionStart = _tbLog.TextLength;
                _tbLog.SelectedText = s;
                if (_cbAutoScroll.Checked)
                {
                    _tbLog.SelectionStart = _tbLog.TextLength;
                    _tbLog.ScrollToCaret();
                }
                else
                {
                    _tbLog.SelectionStart = oldSel;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The selector binds the troubleshooting-tab combos, port box and baud label, so changing
        /// connection parameters there feeds the same helper used for readiness.
        /// </summary>
        private void ConfigurePortDetection()
        {
            var selector = new ComboConnectionSelector(Container, _cmbConnType, _cmbPortName, _cmbBaudRate, _lblBaud, _tbTcpPort);
            _portHelper = new PortDetectionFormHelper(selector);
            _portHelper.ReadyToConnectChanged += portDetectionHelper_ReadyToConnectChanged;
            ToggleReadyStatus();
            LoadSettings();
        }

        /// <summary>
        /// Builds a provider from whatever the helper currently has selected, so it reflects
        /// changes made on the troubleshooting tab.
        /// </summary>
        public IPortProvider GetPortProvider()
        {
            return PortProviderFactory.GetPortProvider(_portHelper.SelectedPortType, _portHelper.SelectedPortName, _portHelper.SelectedBaudRate);
        }

        void portDetectionHelper_ReadyToConnectChanged(object sender, EventArgs e)
        {
            try
            {
                // Only when several Ftdi devices are present does it override the selection,
                // picking the first name that contains the fixed substring after lowering; if none
                // matches, the current selection stays.
                if (_portHelper.ReadyToConnect && _portHelper.SelectedPortType == PortType.Ftdi && Obtarel.Connections.Ports.Ftdi.Port.GetDeviceNames().Length > 1)
                {
                    Log.Warn("More than one FTDI port found");
                    var downloadPort = Obtarel.Connections.Ports.Ftdi.Port.GetDeviceNames().FirstOrDefault(s => s.ToLower().Contains("pq"));
                    if (downloadPort != null)
                    {
                        Log.Info("Auto selected port ", downloadPort);
                        _portHelper.SelectedPortName = downloadPort;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // Runs even when the auto-selection throws, so the start controls still follow
            // readiness.
            ToggleReadyStatus();
        }

        private void ToggleReadyStatus()
        {
            // Skipped during a transfer so port events cannot re-enable the start button mid-run;
            // FinishDownload clears _running before calling it.
            if (_running)
                return;
            var ready = _portHelper.ReadyToConnect;
            _simpleViewTransferControl.Ready = ready;
            btnFlashDownload.Enabled = ready;
        }
        
        protected override void OnLoad(EventArgs e)
        {
            // Starts a transfer as soon as the form loads if a port is already ready.
            if(_portHelper.ReadyToConnect)
                btnFlashDownload_Click(this, EventArgs.Empty);
            base.OnLoad(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a transfer runs, closing only raises a cancel request and keeps the form open;
            // the user has to close again once FinishDownload has run.
            if (_running)
            {
                UserCancelRequest();
                e.Cancel = true;
                return;
            }
            Log.Info("Saving settings");
            Weld.Configurator.Settings.Current.PortType = _portHelper.SelectedPortType;
            Weld.Configurator.Settings.Current.PortName = _portHelper.SelectedPortName;
            Weld.Configurator.Settings.Current.BaudRate = _portHelper.SelectedBaudRate;
            base.OnFormClosing(e);
        }

        public void StartDownload()
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                Invoke(new Action(StartDownload));
                return;
            }
            // Disables port selection and sets _running before UserStartRequest is raised, so
            // readiness changes cannot touch the start controls during the run.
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
                return;
            if (InvokeRequired)
            {
                Invoke(new Action(FinishDownload));
                return;
            }
            _simpleViewTransferControl.StopTransfer();
            _simpleViewTransferControl.IsButtonVisible = false;
            // Refreshes the first child of the visible tab, which is the transfer control on
            // tabTransfer.
            _mainTabContainer.SelectedTab.Controls[0].Refresh();
            _btnCancel.Visible = false;
            _advancedViewProgressBar.Visible = false;
            _running = false;
            _portHelper.Enabled = true;
            ToggleReadyStatus();
            // Closes with OK only when Success ran before this call; a cancelled or failed run
            // leaves the dialog open for a retry.
            if (null != OperationOutput && _finishedSuccessfully)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        public void SetProgress(string message, double progress)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                // Uses BeginInvoke, unlike the other callbacks, so the caller does not wait for
                // the UI. Example text: message "Writing" at 42.37 becomes "Writing (42.4%)"
                // followed by a line with the remaining time.
                BeginInvoke(new Action<string, double>(SetProgress), new object[]{message, progress});
                return;
            }

            if (_progressHelper.IsUpdateNecessary)
                _progressHelper.UpdateProgress(progress);
            _simpleViewTransferControl.SetStatusText(string.Format("{0} ({1:0.0}%)\r\nTime remaining: {2} ", message, progress, _progressHelper.TimeRemainingString));
        }

        public void Success(object result)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                Invoke(new Action<object>(Success), new object[] { result });
                return;
            }
            OperationOutput = result;
            _finishedSuccessfully = true;
        }

        public void Cancel()
        {
            // These fields are cleared before the disposed and thread checks, so the result is
            // discarded even when the form is gone; this is why they may be written off the UI
            // thread.
            OperationOutput = null;
            _finishedSuccessfully = false;
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                Invoke(new Action(Cancel));
                return;
            }
            // Raises the same request as the cancel button, letting the controller wind the run
            // down.
            UserCancelRequest();
        }

        public void ShowErrorMessage(string message, string title, string details)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                Invoke(new Action<string, string, string>(ShowErrorMessage), new object[] { message, title, details });
                return;
            }
            ErrorMessageForm.Show(this, title, message, details);
        }

        #region Event Handlers

        /// <summary>
        /// The simple view's button is visible only during a run, so here it acts solely as a
        /// cancel.
        /// </summary>
        private void TransferForm_StartButtonClicked(object sender, EventArgs e)
        {
            if (_controller.Running)
                UserCancelRequest();
        }

        private void btnFlashDownload_Click(object sender, EventArgs e)
        {
            if (_controller.Running)
                return;
            // A null input from the getter aborts the start without changing any UI state.
            OperationInput = GetInput();
            if(null == OperationInput)
                return;
            StartDownload();
            UserStartRequest();
        }

        /// <summary>
        /// Overridable so a derived form can provide input another way than the constructor's
        /// getter.
        /// </summary>
        protected virtual object GetInput()
        {
            return _inputGetter();
        }

        #endregion

        public object OperationInput { get; protected set; }

        public object OperationOutput { get; protected set; }

        private void _btnCancel_Click(object sender, EventArgs e)
        {
            UserCancelRequest();
        }

        /// <summary>
        /// Both events start with an empty handler, so raising them never needs a null check.
        /// </summary>
        public event Action UserStartRequest = () => { };
        public event Action UserCancelRequest = () => { };

        private void _cbAutoScroll_CheckedChanged(object sender, EventArgs e)
        {
            // Re-enabling auto scroll jumps straight to the newest line instead of waiting for the
            // next log text.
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
                // The watcher is disposed before the controller, ending log callbacks before the
                // controller goes away.
                _backgroundLogWatcher.Dispose();
                _controller.Dispose();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        } 

        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadForm));

        private readonly Controllers.TransferController _controller;
        private readonly List<Weld.Configurator.Model.RecordListInfo> _records = new List<Weld.Configurator.Model.RecordListInfo>();
        private readonly ProgressUpdateHelper _progressHelper = new ProgressUpdateHelper(2, 10);
        private readonly Func<object> _inputGetter;
        private readonly BackgroundLogWatcher _backgroundLogWatcher = new BackgroundLogWatcher(250, null);

        private PortDetectionFormHelper _portHelper;
        /// <summary>
        /// Set by Success and read by FinishDownload to decide whether the dialog closes with OK.
        /// </summary>
        private volatile bool _finishedSuccessfully;
        private const int LogBufferSize = 1024*1024;
        /// <summary>
        /// True between StartDownload and FinishDownload; it blocks ToggleReadyStatus and turns
        /// form closing into a cancel request.
        /// </summary>
        private volatile bool _running;
    }
}
