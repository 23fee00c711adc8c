/*
 * Hosts the wizard step that opens the chosen serial or FTDI port and drives an IFlashLoader,
 * which writes either the firmware file or the primary boot loader. The constructor builds a
 * PortDetectionFormHelper over the two combo boxes. Its ReadyToConnectChanged event, and Showing,
 * run CheckIfPortReady, which toggles the port list, the wait bar and the Start button. Start
 * checks the source file, builds the port and the loader, attaches handlers and calls LoaderStart.
 * The loader's Error and Success events are moved to the UI thread, reset the controls through
 * SetGuiState and are raised again as this control's own events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.Ports;
using Obtarel.Flash.Wizard.Controls;
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Connections.Ports.Serial;
using static Obtarel.Connections.SimplePortWrapper;
using Obtarel.Core;
using Obtarel.WinForms.Controls;
using Obtarel.WinForms.Forms;

namespace Obtarel.FirmwareUpload
{
    /// <summary>
    /// Holds at most one live loader in _flashLoader; each Start unhooks the previous loader before
    /// replacing it.
    /// </summary>
    public class StepStart : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until the first successful Start, and replaced rather than reused on each later
        /// Start.
        /// </summary>
        private IFlashLoader _flashLoader;
        /// <summary>
        /// Created only by the three-argument constructor; the parameterless one leaves it null.
        /// </summary>
        private PortDetectionFormHelper _portDetection;
        private DateTime _startTime;
        private readonly ILoaderSettings _loaderSettings;
        /// <summary>
        /// True between Showing and Hiding; SetGuiState enables the port helper only while this is
        /// set.
        /// </summary>
        private bool _isThisStepActive;
        /// <summary>
        /// Set by UserReturningFromLastStep. CheckIfPortReady clears it after a successful kill, or
        /// whenever the port is ready.
        /// </summary>
        private volatile bool _mustKillDasProcess;
        /// <summary>
        /// Backs Running and is written only by SetGuiState.
        /// </summary>
        private volatile bool _running;

        private IContainer components;
        private Label lblMessage;
        private PictureBox pictureBox1;
        private Label lblTitle;
        public ComboBox uxConnType;
        public ComboBox uxPorts;
        public MemoryMap map;
        public Button startButton;
        public Button stopButton;
        private PathLabel pathName;
        public CheckBox cbContinue;
        private ProgressBar uxWait;

        public StepStart()
        {
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
            if (components == null)
                components = new Container();   // avoids CA2000
            // The title is bold and three points larger than the message box font, so a 9 pt font
            // becomes 12 pt.
            lblTitle.Font = new Font(Font.Name, Font.Size + 3, FontStyle.Bold);
        }
        
        public StepStart(string name, ILoaderSettings loaderSettings, bool allowUserToSkipStep)
            : this()
        {
            // A null name keeps the designer's title text.
            lblTitle.Text = name ?? lblTitle.Text;
            _loaderSettings = loaderSettings;

            var portTypes = new List<PortType>
            {
                PortType.Ftdi,
                PortType.Serial
            };
            // FTDI and serial are always listed; ICL_1Ch is offered only in expert mode.
            if (SettingsHelper<Settings>.Current.ExpertMode)
                portTypes.Add(PortType.ICL_1Ch);

            _portDetection = new PortDetectionFormHelper(new FixedBaudrateComboConnectionSelector(components, uxConnType, uxPorts), portTypes);
            _portDetection.SelectedPortType = SettingsHelper<Settings>.Current.PortType;  // you must force a set or else nothing will be assigned
            // Start follows readiness now, and through ReadyToConnectChanged on every later
            // change.
            startButton.Enabled = _portDetection.ReadyToConnect;
            _portDetection.ReadyToConnectChanged += _portDetection_ReadyToConnectChanged;
            // Detection stays off until Showing marks the step active and SetGuiState turns it on.
            _portDetection.Enabled = false;
            cbContinue.Visible = allowUserToSkipStep;
        }

        private void _portDetection_ReadyToConnectChanged(object sender, EventArgs e)
        {
            CheckIfPortReady();
        }

        private void CheckIfPortReady()
        {
            // While no port is ready, the port list is swapped for the marquee wait bar and Start
            // is disabled.
            var portdetectionReady = _portDetection.ReadyToConnect;
            uxPorts.Visible = portdetectionReady;
            uxWait.Visible = !portdetectionReady;
            startButton.Enabled = portdetectionReady;

            // The kill runs only when the flag is set and no port is ready; a ready port clears
            // the flag without ending any process.
            if (!portdetectionReady && _mustKillDasProcess)
            {
                Log.Info("DAS process needs to be killed (if running)");
                foreach (var proc in Process.GetProcesses())
                {
                    var processName = proc.ProcessName.ToLowerInvariant();
                    if (processName.Contains("dashpas"))
                    {
                        Log.Info("Now killing ", processName, " process...");
                        // A failed kill is reported but leaves the flag set, so the next not-ready
                        // check tries again.
                        try
                        {
                            proc.Kill();
                            _mustKillDasProcess = false;
                            Log.Info(processName, " is dead");
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("Could not kill process: " + proc.ProcessName + Environment.NewLine + Environment.NewLine + e);
                        }
                        // Pauses 100 ms after each matching process, whether or not the kill
                        // succeeded.
                        Thread.Sleep(100);
                    }
                }
            }
            else
            {
                _mustKillDasProcess = false;
            }

            // The path label shows the firmware file name, or a fixed text when the primary boot
            // loader is loaded instead.
            if (!_loaderSettings.LoadCoreBoot)
            {
                pathName.Text = Properties.Resources.SourceFile + ": " + FileName;
            }
            else
            {
                pathName.Text = "Source file: Primary boot loader";
            }
        }

        public void Showing()
        {
            _isThisStepActive = true;
            CheckIfPortReady();
            // Re-applies the current Running value so the port helper picks up the new active
            // flag.
            SetGuiState(Running);
        }

        public void Hiding()
        {
            _isThisStepActive = false;
            // Keeps the running state; only the port helper is switched off now that the step is
            // inactive.
            SetGuiState(Running);
        }
        
        public void UserReturningFromLastStep()
        {
            // Arms the process kill for the next CheckIfPortReady call that finds no port ready.
            _mustKillDasProcess = true;
        }

        private void SetGuiState(bool running)
        {
            _running = running;
            stopButton.Enabled = running;
            startButton.Enabled = !running && _portDetection.ReadyToConnect;
            // The port helper runs only when idle and the step is active; an idle but hidden step
            // keeps it off.
            _portDetection.Enabled = !running && _isThisStepActive;
            uxConnType.Enabled = !running;
            uxPorts.Enabled = !running;
            cbContinue.Enabled = !running;
            // Raised on every call, even when the running value did not change.
            OnStateChanged();
        }

        public bool Running
        {
            get { return _running; }
        }

        private void OnStateChanged()
        {
            var handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler StateChanged;

        public PortType SelectedConnectionType
        {
            get
            {
                // Falls back to Serial when no port helper exists.
                if (_portDetection != null)
                    return _portDetection.SelectedPortType;
                return PortType.Serial;
            }
        }

        public string FileName
        {
            get { return _loaderSettings.FwFileName; }
        }

        private void startButton_Click(object sender, EventArgs e)
        {
            if (!_loaderSettings.LoadCoreBoot)
            {
                // Retry checks the file again. The loop ends on Cancel, or once the name is
                // non-empty and the file exists; for example, pressing Retry after copying the
                // file in goes on without another prompt.
                for (var dialogResult = DialogResult.Retry;
                    dialogResult == DialogResult.Retry && (String.IsNullOrEmpty(FileName) || !File.Exists(FileName)); )
                {
                    dialogResult = MessageBox.Show(Properties.Resources.FlashHexFileNotFoundMsg, Properties.Resources.FlashHexFileNotFoundTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                }
                // Reached after Cancel with the file still missing, so nothing is started.
                if (String.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                    return;
            }
            
            SetGuiState(true);
            startButton.Enabled = false;
            stopButton.Enabled = true;

            var portType = _portDetection.SelectedPortType;
            // The baud rate is fixed; it is parsed to the integer 115200 for whichever port
            // configuration is built.
            var baudRate = "115200";
            var portName = _portDetection.SelectedPortName;

            // Only FTDI ports whose name contains "JTAG" ask for confirmation; answering No
            // restores the idle controls and stops here.
            if (portType == PortType.Ftdi &&
                    portName.Contains("JTAG") &&
                    MessageBox.Show(string.Format(Properties.Resources.PortNameMightNotBeInstrumentMsg, portName),
                        Properties.Resources.PortNameMightNotBeInstrumentTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.No)
            {
                SetGuiState(false);
                return;
            }
            
            // Unhooks the previous loader, if any, so its late events no longer reach this control
            // once it is replaced.
            DetachHandlers(_flashLoader);
            try
            {
                Log.Info("Opening {0} port {1} at {2} baud".FormatWith(portType, portName, baudRate));

                IPort rawPort = null;
                switch (portType)
                {
                    case PortType.Serial:
                        var sconfig = new Obtarel.Connections.Ports.Serial.Configuration
                        {
                            PortName = portName,
                            BaudRate = Convert.ToInt32(baudRate)
                        };
                        rawPort = new Obtarel.Connections.Ports.Serial.Port(sconfig);
                        break;
                    case PortType.Ftdi:
                        var fconfig = new Obtarel.Connections.Ports.Ftdi.Configuration
                        {
                            PortName = portName,
                            BaudRate = Convert.ToInt32(baudRate),
                            Latency = SettingsHelper<Settings>.Current.Latency,
                            BufferSize = SettingsHelper<Settings>.Current.FtdiBufferSize,
                            ReadTimeout = SettingsHelper<Settings>.Current.FtdiReadTimeout,
                            WriteTimeout = SettingsHelper<Settings>.Current.FtdiWriteTimeout
                        };
                        rawPort = new Obtarel.Connections.Ports.Ftdi.Port(fconfig);
                        break;
                    default:
                        // Any other type, such as ICL_1Ch, lands in the catch below and is
                        // reported as a start failure.
                        throw new NotImplementedException("Unsupported port type: " + portType);
                }

                var port = PortNotifier.CreateNotifierFor(rawPort, 1);
                // A null notifier is turned into an exception so it follows the same error path.
                if (port == null)
                    throw new Exception(Properties.Resources.CannotStartLoader + ": Could not initialize port '" + portName.Coalesce() + "'");

                // The loader draws into the memory map's view while it runs.
                _flashLoader = new FlashLoader(port, DummyCommListener.Instance, map.MapView, _loaderSettings);
                AttachHandlers(_flashLoader);
            }
            catch (Exception ex)
            {
                // Construction failures go through the same handler as loader errors, so the
                // controls reset and the Error event fires.
                flashLoader_Error(this, new ErrorEventArgs(Properties.Resources.CannotStartLoader + ": " + ex.Message, ex.ToString()));
                return;
            }
            _startTime = DateTime.Now;
            // Starts the transfer; results arrive later through the attached Progress, Success and
            // Error handlers.
            _flashLoader.LoaderStart();
        }

        #region FlashLoader event handling

        private void AttachHandlers(IFlashLoader flashLoader)
        {
            if (flashLoader == null) return;
            flashLoader.Progress += flashLoader_Progress;
            flashLoader.Success += flashLoader_Success;
            flashLoader.Error += flashLoader_Error;
        }

        /// <summary>
        /// Ignores null, so the first Start can call this before any loader exists.
        /// </summary>
        private void DetachHandlers(IFlashLoader flashLoader)
        {
            if (flashLoader == null) return;
            flashLoader.Progress -= flashLoader_Progress;
            flashLoader.Success -= flashLoader_Success;
            flashLoader.Error -= flashLoader_Error;
        }

        private void flashLoader_Error(object sender, ErrorEventArgs e)
        {
            // Events may arrive on another thread; BeginInvoke posts the call again on the UI
            // thread without blocking the sender.
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<ErrorEventArgs>(flashLoader_Error), sender, e);
                return;
            }
            
            SetGuiState(false);
            // The error dialog is shown before the Error event reaches listeners.
            ErrorMessageForm.Show(this, Properties.Resources.Error,
                    Properties.Resources.Error + ": " + e.Message,
                    e.Details.Coalesce());
            OnError(e);
        }

        private void flashLoader_Success(object sender, SuccessEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<SuccessEventArgs>(flashLoader_Success), sender, e);
                return;
            }

            // The controls return to idle before Success is raised.
            SetGuiState(false);
            OnSuccess();
        }

        private void OnError(ErrorEventArgs e)
        {
            var handler = Error;
            if (handler != null) handler(this, e);
        }
        public event EventHandler<ErrorEventArgs> Error;

        private void OnSuccess()
        {
            var handler = Success;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public event EventHandler Success;

        private void flashLoader_Progress(object sender, ProgressEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<ProgressEventArgs>(flashLoader_Progress), sender, e);
                return;
            }
        }

        #endregion FlashLoader event handling

        private void SaveAllSettings()
        {
            if (_portDetection != null)
            {
                SettingsHelper<Settings>.Current.PortType = _portDetection.SelectedPortType;
            }
            if (!_loaderSettings.LoadCoreBoot)
            {
                // Removing before adding moves an existing name to the end of the list instead of
                // storing it twice.
                if (SettingsHelper<Settings>.Current.RecentFiles.Contains(FileName)) SettingsHelper<Settings>.Current.RecentFiles.Remove(FileName);
                SettingsHelper<Settings>.Current.RecentFiles.Add(FileName);
            }
            SettingsHelper<Settings>.Save();
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            // Stopping needs confirmation; answering No leaves the transfer running.
            if (MessageBox.Show(Properties.Resources.ConfirmStopMsg,
                Properties.Resources.ConfirmStopTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.No) return;

            if (_flashLoader != null)
                _flashLoader.LoaderStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are removed first so that no loader callback reaches the control being
                // disposed.
                DetachHandlers(_flashLoader);
                // run this in a separate thread since the port may be blocked on IO
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        if (_flashLoader != null)
                            _flashLoader.LoaderStop();
                    }
                    catch { }
                });

                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(StepStart));
            this.lblMessage = new Label();
            this.uxConnType = new ComboBox();
            this.lblTitle = new Label();
            this.uxPorts = new ComboBox();
            this.startButton = new Button();
            this.stopButton = new Button();
            this.pictureBox1 = new PictureBox();
            this.cbContinue = new CheckBox();
            this.uxWait = new ProgressBar();
            this.pathName = new PathLabel();
            this.map = new MemoryMap();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.Name = "lblMessage";
            // 
            // uxConnType
            // 
            this.uxConnType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.uxConnType.FormattingEnabled = true;
            resources.ApplyResources(this.uxConnType, "uxConnType");
            this.uxConnType.Name = "uxConnType";
            // 
            // lblTitle
            // 
            resources.ApplyResources(this.lblTitle, "lblTitle");
            this.lblTitle.Name = "lblTitle";
            // 
            // uxPorts
            // 
            this.uxPorts.DropDownStyle = ComboBoxStyle.DropDownList;
            this.uxPorts.FormattingEnabled = true;
            resources.ApplyResources(this.uxPorts, "uxPorts");
            this.uxPorts.Name = "uxPorts";
            // 
            // startButton
            // 
            resources.ApplyResources(this.startButton, "startButton");
            this.startButton.ForeColor = Color.Green;
            this.startButton.Name = "startButton";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new EventHandler(this.startButton_Click);
            // 
            // stopButton
            // 
            resources.ApplyResources(this.stopButton, "stopButton");
            this.stopButton.ForeColor = Color.DarkRed;
            this.stopButton.Name = "stopButton";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new EventHandler(this.stopButton_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.DuringLoader;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // cbContinue
            // 
            resources.ApplyResources(this.cbContinue, "cbContinue");
            this.cbContinue.Name = "cbContinue";
            this.cbContinue.UseVisualStyleBackColor = true;
            // 
            // uxWait
            // 
            resources.ApplyResources(this.uxWait, "uxWait");
            this.uxWait.MarqueeAnimationSpeed = 75;
            this.uxWait.Name = "uxWait";
            this.uxWait.Style = ProgressBarStyle.Marquee;
            // 
            // pathName
            // 
            this.pathName.ForeColor = SystemColors.ControlDarkDark;
            resources.ApplyResources(this.pathName, "pathName");
            this.pathName.Name = "pathName";
            // 
            // map
            // 
            resources.ApplyResources(this.map, "map");
            this.map.Name = "map";
            // 
            // StepStart
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.White;
            this.Controls.Add(this.uxWait);
            this.Controls.Add(this.cbContinue);
            this.Controls.Add(this.pathName);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.uxConnType);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.uxPorts);
            this.Controls.Add(this.map);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.stopButton);
            this.Name = "StepStart";
            resources.ApplyResources(this, "$this");
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
