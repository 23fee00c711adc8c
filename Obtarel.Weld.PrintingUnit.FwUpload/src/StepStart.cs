/*
 * A wizard step that starts and stops a firmware upload. Start checks the hex file unless
 * LoadCoreBoot is set, forces the port settings to UDP broadcast on the default port, replaces any
 * earlier FlashLoader with a new one bound to the map view and loader settings, and starts it. The
 * loader's Success and Error events are moved onto the UI thread, reset the buttons through
 * SetGuiState and are raised again as this control's own events. StateChanged fires on every GUI
 * state change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using log4net;
using Obtarel.Connections.Ports;
using static Obtarel.Connections.SimplePortWrapper;
using Obtarel.Core;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    public class StepStart : UserControl
    {
        #region events and properties

        public event EventHandler StateChanged;

        /// <summary>
        /// Reflects the last state passed to SetGuiState.
        /// </summary>
        public bool Running
        {
            get { return _running; }
        }

        public string FileName
        {
            get { return _loaderSettings.FwFileName; }
        }

        #endregion

        private static readonly ILog Log = LogManager.GetLogger(typeof(StepStart));

        private IFlashLoader _flashLoader;
        private DateTime _startTime;

        private readonly ILoaderSettings _loaderSettings;

        public StepStart()
        {
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
            // InitializeComponent never assigns components, so a container is made here for
            // Dispose to release.
            if(components == null)
                components = new System.ComponentModel.Container();

            lblTitle.Font = Fonts.Title;
            lblMessage.Font = Fonts.Text;
        }

        public StepStart(string name, ILoaderSettings loaderSettings, bool allowUserToSkipStep)
            : this()
        {
            // A null name keeps the designer title.
            lblTitle.Text = name ?? lblTitle.Text;
            _loaderSettings = loaderSettings;
            var portTypes = new List<PortType>
            {
                PortType.Ethernet,
                PortType.Serial,
                PortType.PacketToUdpUnicast,
                PortType.PacketToUdpBroadcast,
            };
            if (SettingsHelper<Settings>.Current.ExpertMode)
                portTypes.Add(PortType.TcpClient);
            startButton.Enabled = true;
            cbContinue.Visible = allowUserToSkipStep;
        }

        /// <summary>
        /// Showing and Hiding re-apply the current running state so buttons match it.
        /// </summary>
        public void Showing()
        {
            SetGuiState(Running);

            pathName.Text = Resource.SourceFile + ": " + FileName;

            // Shows the unit through its ToString.
            targetDevice.Text = Resource.TargetDevice + ": " + _loaderSettings.PrinterUnit;
        }

        public void Hiding()
        {
            SetGuiState(Running);
        }

        /// <summary>
        /// Stores the flag, toggles the buttons, checkbox and marquee, then raises StateChanged.
        /// </summary>
        private void SetGuiState(bool running)
        {
            _running = running;
            stopButton.Enabled = running;
            startButton.Enabled = !running;
            cbContinue.Enabled = !running;
            uxWait.Visible = running;
            OnStateChanged();
        }

        private void OnStateChanged()
        {
            var handler = StateChanged;
            if(handler != null)
                handler(this, EventArgs.Empty);
        }

        #region GUI handlers

        private void startButton_Click(object sender, EventArgs e)
        {
            // The check repeats while the user picks Retry, so the file can be fixed meanwhile.
            if (!_loaderSettings.LoadCoreBoot) //If we don't want to load core boot, we check if the hex file exists.
                while ((string.IsNullOrEmpty(FileName) || !File.Exists(FileName)) && 
                        MessageBox.Show(Resource.FlashHexFileNotFoundMsg,
                        Resource.FlashHexFileNotFoundTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry)
                       {}
            if (!_loaderSettings.LoadCoreBoot && (string.IsNullOrEmpty(FileName) || !File.Exists(FileName)))
                return;
            SetGuiState(true);
            startButton.Enabled = false;
            stopButton.Enabled = true;
            // The port type and name are written into the settings whatever they were before.
            var portType = PortType.PacketToUdpBroadcast;
            var portName = SettingsHelper<Settings>.Current.UdpBroadcastDefaultPort;
            SettingsHelper<Settings>.Current.PortType = portType;
            SettingsHelper<Settings>.Current.PortName = portName.ToString();
            // Handlers are detached before disposal so late events from the old loader do not
            // reach this control.
            DetachHandlers(_flashLoader);
            if (_flashLoader != null)
                _flashLoader.Dispose();
            _flashLoader = null;
            try
            {
                Log.Info("Opening {0} port {1}".FormatWith(portType, portName));
                // Wraps a UDP broadcast port on the default port in a notifier.
                var port = PortNotifier.CreateNotifierFor(new Obtarel.Connections.Ports.UdpBroadcast.Port(System.Net.IPAddress.Broadcast, portName), 1);
                if (port == null)
                    throw new Exception(Resource.CannotStartLoader + ": Could not initialize port '" + portName + "'");
                _flashLoader = new FlashLoader(port, DummyCommListener.Instance, map.MapView, _loaderSettings);
                AttachHandlers(_flashLoader);
            }
            catch (Exception ex)
            {
                // A failure here raises Error, shows a dialog and returns the GUI to idle.
                OnError(new ErrorEventArgs(Resource.CannotStartLoader + ": " + ex.Message, ex.ToString()));
                ErrorMessageForm.Show(Resource.CannotStartLoader, ex.Message, ex.ToString());
                SetGuiState(false);
                return;
            }
            _startTime = DateTime.Now;
            _flashLoader.LoaderStart();
        }

        private void AttachHandlers(IFlashLoader flashLoader)
        {
            if(flashLoader == null)
                return;
            flashLoader.Progress += flashLoader_Progress;
            flashLoader.Success += flashLoader_Success;
            flashLoader.Error += flashLoader_Error;
        }

        private void DetachHandlers(IFlashLoader flashLoader)
        {
            if(flashLoader == null)
                return;
            flashLoader.Progress -= flashLoader_Progress;
            flashLoader.Success -= flashLoader_Success;
            flashLoader.Error -= flashLoader_Error;
        }

        private void flashLoader_Error(object sender, ErrorEventArgs e)
        {
            // Ignored once the control is being disposed, because the UI can no longer be updated.
            if(Disposing || IsDisposed)
                return;
            if(InvokeRequired)
            {
                // Re-posts to the UI thread; the call then continues on that thread.
                BeginInvoke(new EventHandler<ErrorEventArgs>(flashLoader_Error), sender, e);
                return;
            }
            SetGuiState(false);
            ErrorMessageForm.Show(this, Resource.Error, Resource.Error + ": " + e.Message, e.Details.Coalesce());
            OnError(e);
        }

        public event EventHandler<ErrorEventArgs> Error;

        private void flashLoader_Success(object sender, SuccessEventArgs e)
        {
            if(InvokeRequired)
            {
                // Re-posts to the UI thread before touching controls.
                BeginInvoke(new EventHandler<SuccessEventArgs>(flashLoader_Success), sender, e);
                return;
            }
            SetGuiState(false);
            OnSuccess();
        }

        private void OnError(ErrorEventArgs e)
        {
            var handler = Error;
            if(handler != null)
                handler(this, e);
        }

        private void OnSuccess()
        {
            var handler = Success;
            if(handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler Success;

        private void flashLoader_Progress(object sender, ProgressEventArgs e)
        {
            if(InvokeRequired)
            {
                BeginInvoke(new EventHandler<ProgressEventArgs>(flashLoader_Progress), sender, e);
                return;
            }
        }

        /// <summary>
        /// Moves FileName to the end of the recent list, removing an earlier entry first so it is
        /// not listed twice, then saves all settings.
        /// </summary>
        private void SaveAllSettings()
        {
            if (!_loaderSettings.LoadCoreBoot) // No, we don't add CoreBoot file to the recent list
            {
                if (SettingsHelper<Settings>.Current.RecentFiles.Contains(FileName))
                    SettingsHelper<Settings>.Current.RecentFiles.Remove(FileName);
                SettingsHelper<Settings>.Current.RecentFiles.Add(FileName);
            }
            SettingsHelper<Settings>.Save();
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            // Only a Yes answer stops the loader.
            if(MessageBox.Show(Resource.ConfirmStopMsg, Resource.ConfirmStopTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if(_flashLoader != null)
                _flashLoader.LoaderStop();
        }

        #endregion

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                // Detaches before disposing, as in startButton_Click.
                if(_flashLoader != null)
                {
                    DetachHandlers(_flashLoader);
                    _flashLoader.Dispose();
                }
                if(components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepStart));
            this.lblMessage = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.startButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.cbContinue = new System.Windows.Forms.CheckBox();
            this.uxWait = new System.Windows.Forms.ProgressBar();
            this.pathName = new Obtarel.WinForms.Controls.PathLabel();
            this.map = new Obtarel.Flash.Wizard.Controls.MemoryMap();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.targetDevice = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.Name = "lblMessage";
            // 
            // lblTitle
            // 
            resources.ApplyResources(this.lblTitle, "lblTitle");
            this.lblTitle.Name = "lblTitle";
            // 
            // startButton
            // 
            resources.ApplyResources(this.startButton, "startButton");
            this.startButton.ForeColor = System.Drawing.Color.Green;
            this.startButton.Name = "startButton";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            // 
            // stopButton
            // 
            resources.ApplyResources(this.stopButton, "stopButton");
            this.stopButton.ForeColor = System.Drawing.Color.DarkRed;
            this.stopButton.Name = "stopButton";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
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
            // pictureBox3
            // 
            this.pictureBox3.BackColor = System.Drawing.Color.White;
            this.pictureBox3.Image = (System.Drawing.Image)Resource.ObtarelWeldLogo;
            resources.ApplyResources(this.pictureBox3, "pictureBox3");
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.TabStop = false;
            // 
            // targetDevice
            // 
            this.targetDevice.AutoEllipsis = true;
            this.targetDevice.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.targetDevice, "targetDevice");
            this.targetDevice.Name = "targetDevice";
            // 
            // StepStart
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.targetDevice);
            this.Controls.Add(this.pictureBox3);
            this.Controls.Add(this.uxWait);
            this.Controls.Add(this.cbContinue);
            this.Controls.Add(this.pathName);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.map);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.stopButton);
            this.Name = "StepStart";
            resources.ApplyResources(this, "$this");
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Label lblMessage;
        private Label lblTitle;
        public Obtarel.Flash.Wizard.Controls.MemoryMap map;
        public Button startButton;
        public Button stopButton;
        private Obtarel.WinForms.Controls.PathLabel pathName;
        public CheckBox cbContinue;
        private ProgressBar uxWait;
        private PictureBox pictureBox3;
        private System.ComponentModel.IContainer components;
        private Label targetDevice;
        /// <summary>
        /// Written on the UI thread by SetGuiState and read through Running.
        /// </summary>
        private volatile bool _running;
    }
}
