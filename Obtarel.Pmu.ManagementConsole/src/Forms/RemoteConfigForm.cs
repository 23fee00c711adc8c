/*
 * Lets an operator read a device's configuration into the embedded settings tabs, edit it and
 * write it back, one operation at a time. A read or write sets _state, disables both buttons and
 * dispatches a command. From then on statusPollTimer sends a status request each tick, and
 * ProcessCallback, which may be called on any thread, moves replies to the UI thread, updates the
 * progress bar and shows any returned config. At progress 100 with a config, the form goes back to
 * Idle and, after an error-free write that carried every section, offers a reboot. If progress
 * stays unchanged for 20 seconds, the whole read or write is sent again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.Dispatch;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Timers;
using Obtarel.WinForms.Extensions;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    public partial class RemoteConfigForm : Form
    {
        private static readonly ILog Log = Logger.Get<RemoteConfigForm>();

        private readonly int _pmuId;
        private readonly GuiContext _ctx;
        private readonly MessageDispatcher _dispatcher;
        /// <summary>
        /// Called each time status is needed rather than cached, because the device's status can
        /// change after the form opens; it may return null, which every capability check treats as
        /// unsupported.
        /// </summary>
        private readonly Func<StatusData> _statusData;

        /// <summary>
        /// Set by any error reply during the current operation and cleared when a new read or write
        /// starts; it decides whether a finished write shows an error box or the reboot prompt.
        /// </summary>
        private volatile bool _errorsReceived;
        /// <summary>
        /// Idle means both buttons are enabled and polling stops; Reading or Writing means one
        /// operation is in flight.
        /// </summary>
        private volatile State _state;
        /// <summary>
        /// Last progress seen; a change restarts _timeSinceProgressChanged, which drives the
        /// 20-second stall check in statusPollTimer_Tick.
        /// </summary>
        private volatile int _previousProgress;
        private ElapsedTimer _timeSinceProgressChanged = ElapsedTimer.Create(true);

        /// <summary>
        /// Builds only the controls; the working constructor calls it first through this().
        /// </summary>
        public RemoteConfigForm()
        {
            InitializeComponent();
        }

        public RemoteConfigForm(int pmuId, GuiContext ctx, MessageDispatcher dispatcher, Func<StatusData> statusGetterFn, RemoteConfigOptions options) : this()
        {
            _pmuId = pmuId;
            _ctx = ctx;
            _dispatcher = dispatcher;
            _statusData = statusGetterFn;

            // Polling stays off until SendCommand dispatches the first command.
            statusPollTimer.Enabled = false;

            remoteCfg.NoWindowOnError = true;
            remoteCfg.EnableGPRSSettings = false;
            remoteCfg.EnableAlvedexSettings = false;

            // Status is sampled once here, so these capability flags reflect the device at the
            // moment the form is built.
            var status = _statusData();

            remoteCfg.EnableEthernetMedium = options.SupportsEthernetMedium || IsEthernetMediumSupported(status);
            remoteCfg.EnableRewiring = IsRewiringSupported(status);
            remoteCfg.EnablePreferredMobileTech = IsPreferredMobileTechSupported(status);
            remoteCfg.EnableDigitals = IsDigitalCfgSupported(status);
            // Devices without the ObtarelRackPMU_R2 bit in PmuProperties get the old screen panel.
            remoteCfg.UseOldScreenPanel = !IsObtarelPmuR2Device(status);

            remoteCfg.ShowWelcomeTab = false;
            // Editing stays locked until a read or write finishes at progress 100.
            remoteCfg.SetKeyboardEnabled(false);

            this.SetMainFormIcon();
            // For example, pmuId 17 gives "#17 Remote Configuration Tool".
            Text = $"#{pmuId} {Text}";
        }

        private bool IsObtarelPmuR2Device(StatusData s)
        {
            return s != null && ((s.PmuProperties & PmuProperties.ObtarelRackPMU_R2) != 0);
        }

        private bool IsObtarelLinkDevice(StatusData s)
        {
            return s != null && ((s.PmuProperties & PmuProperties.TransmitsOverObtarelLink) != 0);
        }

        /// <summary>
        /// True only when the bit checked by IsObtarelPmuR2Device and both the F14 and F13 function
        /// flags are set.
        /// </summary>
        private bool IsObtarelPmuR1Device(StatusData s)
        {
            if (s == null)
                return false;

            return IsObtarelPmuR2Device(s) &&
                   s.DeviceFunctions.IsFlagSet(DeviceFunctions.F14_IsSPmuR1Device) &&
                   s.DeviceFunctions.IsFlagSet(DeviceFunctions.F13_IsSmartPmuR1a);
        }

        private bool IsEthernetMediumSupported(StatusData s)
        {
            // Supported if device is currently running in WLAN operation mode
            return s != null && s.CurrentMode == PmuMode.Wlan;
        }
        
        private bool IsDigitalCfgSupported(StatusData s)
        {
            if (s == null)
                return false;

            // Digitals in device are supported since R1-1327

            return IsObtarelPmuR1Device(s) && s.DeviceFunctions.IsFlagSet(DeviceFunctions.F14_IsSPmuR1Device) && 
                FwVersion.FromInt64(s.FwVersion).ProgramFw >= 1327;
        }

        private bool IsRewiringSupported(StatusData s)
        {
            return s != null && s.DeviceFunctions.IsFlagSet(DeviceFunctions.F11_SupportsPhaseChannelReorder);
        }

        private bool IsPreferredMobileTechSupported(StatusData s)
        {
            return s != null && s.DeviceFunctions.IsFlagSet(DeviceFunctions.F16_SupportsMobileNetworkTypeChoicePreference);
        }

        /// <summary>
        /// Evaluated each time the override checkbox changes, not in the constructor: it needs WLAN
        /// mode and a program firmware number of at least 303.
        /// </summary>
        private bool IsAlvedexLinkTypeSupported(StatusData s)
        {
            return s != null && (s.CurrentMode == PmuMode.Wlan) &&
                   FwVersion.FromInt64(s.FwVersion).ProgramFw >= 303;
        }


        protected override void OnLoad(EventArgs e)
        {
            // Both steps run before base.OnLoad raises the Load event, so the warning can already
            // be visible while the first read is in progress.
            CheckDeviceLocation();
            SendReadRequest();
            base.OnLoad(e);
        }

        /// <summary>
        /// Once the warning is shown it is never rebuilt or hidden, so the repeated calls from the
        /// poll timer return at once.
        /// </summary>
        private void CheckDeviceLocation()
        {
            if (lblWarn.Visible) // user already warned
                return;

            var status = _statusData();     // current status may differ from connect time

            // Defined by the development center static GPS coordinates
            var latLonCenter = status?.Latitude;
            var lonLonCenter = status?.Longitude;
            if (latLonCenter.HasValue && lonLonCenter.HasValue)
            {
                // A difference above 0.02 degrees on either axis triggers the warning. For
                // example, a latitude of 45.35 differs by 0.02294 and warns even if the longitude
                // matches. A device without both coordinates never warns.
                if (Math.Abs(latLonCenter.Value - 45.327060) > 0.02 || Math.Abs(lonLonCenter.Value - 14.467950) > 0.02)
                {
                    string warnStr = string.Format("WARNING!\r\nChanging settings for \r\n'PMU{0}'", Text);
                    if (!status.Address.IsNullOrEmpty())
                    {
                        warnStr += "\r\nlocated at " + status.Address;
                    }
                    warnStr += ".";
                    lblWarn.Text = warnStr;
                    lblWarn.Visible = true;
                }
            }
        }
        
        private void SendReadRequest()
        {
            Log.Info("Sending config READ request..");
            _state = State.Reading;
            // Clearing the flag here keeps errors from an earlier operation out of this one.
            _errorsReceived = false;
            _timeSinceProgressChanged.Reset();
            UpdateGui();
            SendCommand("ReadReq", DeviceCfgCommandType.ReadReq);
        }

        private void SendWriteRequest()
        {
            Log.Info("Sending config WRITE request..");
            _state = State.Writing;
            _errorsReceived = false;
            _timeSinceProgressChanged.Reset();
            UpdateGui();
            // The current contents of the settings tabs become the payload.
            SendCommand("WriteReq", DeviceCfgCommandType.WriteReq, remoteCfg.ReadFromGui());
        }

        private enum State
        {
            Idle, Reading, Writing
        }

        /// <summary>
        /// Idle hides status and progress and re-enables both buttons but leaves lblError as it
        /// was. Otherwise progress 0 shows a marquee and any other value, such as 42, shows a
        /// continuous bar at 42. A call without an error hides lblError.
        /// </summary>
        private void UpdateGui(int progress = 0, string error = null)
        {
            if (_state == State.Idle)
            {
                lblStatus.Visible = false;
                progressBar.Visible = false;
                progressBar.Value = 0;
                progressBar.Style = ProgressBarStyle.Marquee;
                btnRead.Enabled = btnWrite.Enabled = true;
                return;
            }
            
            btnRead.Enabled = btnWrite.Enabled = false;
            lblStatus.Visible = true;
            progressBar.Visible = true;
                
            lblStatus.Text = "Status: " + _state;
            progressBar.Style = progress == 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            progressBar.Value = progress;

            lblError.Visible = error != null;
            lblError.Text = error ?? "";
        }

        /// <summary>
        /// The reason is appended to a fixed prefix, for example
        /// "Console/RemoteCfgForm/StatusPoll". Every dispatch turns polling on, including the final
        /// reboot command.
        /// </summary>
        private void SendCommand(string reason, DeviceCfgCommandType cmdtype, DeviceConfig cfg = null)
        {
            _dispatcher.Dispatch(new UserCommandDTO(_pmuId,
                new DeviceConfigTxRxUserCommand("Console/RemoteCfgForm/" + reason, _pmuId, cmdtype)
                    {Config = cfg}));

            statusPollTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on the UI thread at the designer's one-second interval; a tick does nothing while
        /// status is missing or the device is disconnected.
        /// </summary>
        private void statusPollTimer_Tick(object sender, EventArgs e)
        {
            var status = _statusData();
            if (status == null || !status.IsConnected())
                return;

            // Polling stops on the first connected tick after the form has gone Idle.
            if (_state == State.Idle)
            {
                statusPollTimer.Enabled = false;
                return;
            }
            
            if (status.Latitude.HasValue)
            {
                CheckDeviceLocation(); // PMU may connect late, check gps again
            }

            // Within 20 seconds of the last progress change, each tick sends one status request,
            // and its reply arrives through ProcessCallback.
            if (_timeSinceProgressChanged.SecondsElapsed < 20)
            {
                //internal proto progress exchange - immediately send a new request
                SendCommand("StatusPoll", DeviceCfgCommandType.StatusReq);
                return;
            }

            // assume PMU has hang and send a new request
            _timeSinceProgressChanged.Reset();
            // Because the stall timer was just restarted, the resent operation gets a fresh 20
            // seconds, and the resend also clears _errorsReceived.
            if (_state == State.Reading)
                SendReadRequest();
            else if (_state == State.Writing)
                SendWriteRequest();
        }

        /// <summary>
        /// Only StatusReq replies are handled. A call off the UI thread posts itself back with
        /// BeginInvoke and returns, and the disposal check keeps replies from touching a closed
        /// form.
        /// </summary>
        public void ProcessCallback(DeviceConfigTxRxUserCommand item)
        {
            if (this.Disposing || this.IsDisposed)
                return;

            if (item.Type != DeviceCfgCommandType.StatusReq)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<DeviceConfigTxRxUserCommand>(ProcessCallback), item);
                return;
            }

            Log.Info($"Cfg callback: {item}");

            // Progress is cast to int for the bar, so a reply at 0 shows the marquee.
            var progress = (int) item.Progress;
            UpdateGui(progress);

            if (item.IsError)
            {
                // Errors are only recorded here; the operation goes on until progress reaches 100.
                _errorsReceived = true;
            }

            if (progress != _previousProgress)
            {
                _previousProgress = progress;
                _timeSinceProgressChanged.Reset();
            }

            // Replies that arrive after completion still move the bar but no longer reload the
            // tabs.
            if (_state == State.Idle)
            {
                statusPollTimer.Enabled = false;
                return;
            }

            if (item.Config == null)           // keep waiting for configuration
                return;

            //got data to be shown
            remoteCfg.WriteToGui(item.Config);

            // Captured before _state is set to Idle below, because the write-specific ending needs
            // the operation type afterwards.
            bool isWriteOp = _state == State.Writing;
            bool isReadOp = _state == State.Reading;

            // Only 100 ends the operation; configs that arrive at lower progress are shown in the
            // tabs, but the operation keeps running.
            if (item.Progress == 100)
            {
                if (isReadOp && item.Progress < 100)         // working around legacy 'got config' on last part statuses
                    return;

                Log.Info("Operation finished.");
                remoteCfg.SetInputsConfirmed(true);
                remoteCfg.SetKeyboardEnabled(true);
                // Unticking the override runs cbAllowAlvedex_CheckedChanged if it was ticked,
                // which locks the GPRS and Alvedex settings again.
                cbAllowAlvedex.Checked = false;
                _state = State.Idle;
                statusPollTimer.Enabled = false;

                // _state is already Idle, so this hides the bar and re-enables both buttons.
                UpdateGui(100);

                {
                    if (isWriteOp)
                    {
                        if (_errorsReceived)
                        {
                            MessageBox.Show("Upload finished with errors, please re-check the settings and retry.",
                                "Errors while uploading", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                        else if(AllWriteItemsTransferred(item.Config))
                        {
                            CheckIfResetNeeded();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the config and its C37118, Ethernet and Meas sections are all present;
        /// each missing part is logged and skips the reboot prompt without a message.
        /// </summary>
        private bool AllWriteItemsTransferred(DeviceConfig config)
        {
            if (config == null)
            {
                Log.Warn("Config is null");
                return false;
            }

            if (config.C37118 == null)
            {
                Log.Warn("Config.C37118 is null");
                return false;
            }

            if (config.Ethernet == null)
            {
                Log.Warn("Config.Ethernet is null");
                return false;
            }

            if (config.Meas == null)
            {
                Log.Warn("Config.Meas is null");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polling stops before the modal box. Choosing Yes sends the reboot through SendCommand,
        /// which turns polling back on, and the next connected tick sees Idle and stops it.
        /// </summary>
        private void CheckIfResetNeeded()
        {
            statusPollTimer.Enabled = false;

            if (MessageBox.Show("Settings uploaded without errors, do you want to REBOOT the device to finalize?",
                "Confirm device reset", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Log.Info("Settings uploaded, reboot request sent");
                SendCommand("UserConfirmed", DeviceCfgCommandType.DoFinOfTransaction);
            }
            UpdateGui();
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            SendReadRequest();
        }

        private void btnWrite_Click(object sender, EventArgs e)
        {
            // Asks only when the location warning is visible; the default button is No, and any
            // answer but Yes cancels the write.
            if (lblWarn.Visible)
            {
                var status = _statusData();
                // With no status available, this gives "0 ".
                var pmuIdString = (status?.DeviceId ?? 0) + " " + status?.DeviceName;
                
                if (MessageBox.Show(this, $"It looks like PMU#{pmuIdString} is not a development device. Are you sure that you want to change settings?",
                    "Please advise", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            SendWriteRequest();
        }

        /// <summary>
        /// Checking the box unlocks the GPRS and Alvedex settings and turns its text red;
        /// unchecking locks them again. Link-type support is reread from current status each time.
        /// </summary>
        private void cbAllowAlvedex_CheckedChanged(object sender, EventArgs e)
        {
            cbAllowAlvedex.ForeColor = cbAllowAlvedex.Checked ? Color.Red : SystemColors.ControlText;

            var connParamsEnabled = cbAllowAlvedex.Checked;
            remoteCfg.EnableAlvedexSettings = connParamsEnabled;
            remoteCfg.EnableGPRSSettings = connParamsEnabled;
            remoteCfg.EnableWamLinkType = IsAlvedexLinkTypeSupported(_statusData());
            remoteCfg.UpdateControlVisibility();
        }
    }
}
