/*
 * Modal form that edits a ConnectionSettings object. The constructor builds a
 * PortDetectionFormHelper over the form's combo boxes and text box, copies the helper's readiness
 * onto the OK button, and then preloads the saved type, port and baud rate. From then on the
 * helper keeps the lists current and raises ReadyToConnectChanged, which the form copies into the
 * OK button's Enabled state. OK writes the helper's current selections back into the settings and
 * closes with DialogResult.OK. Cancel closes through its designer-set DialogResult without writing
 * anything.
 */
namespace Obtarel.Connections.ConfigForms
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Dialog for selecting connection type, port name and baud rate
    /// </summary>
    public class ConnectionDialog : Form
    {
        #region Private members

        /// <summary>
        /// Read by LoadSettings and written only by btnOk_Click.
        /// </summary>
        private readonly ConnectionSettings _settings;
        private readonly PortDetectionFormHelper _portHelper;
        /// <summary>
        /// Last readiness value copied from the helper by ToggleReadyStatus.
        /// </summary>
        private bool _readyToConnect;

        #endregion

        #region Constructors

        /// <summary>
        /// Default ctor.
        /// </summary>
        public ConnectionDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates view form.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="allowedPorts"></param>
        /// <param name="baudRateComboEnabled"></param>
        public ConnectionDialog(ConnectionSettings settings, Ports.PortType[] allowedPorts, bool baudRateComboEnabled = true)
            : this()
        {
            _settings = settings;

            // Created after InitializeComponent has run through this(), so the controls exist. The
            // helper's own constructor already fills the lists and computes an initial readiness
            // value.
            _portHelper = new PortDetectionFormHelper(
                new ComboConnectionSelector(Container, _cmbConnType, _cmbPortName, _cmbBaudRate, _lblBaud, _tbTcpPort),
                allowedPorts);
            _portHelper.ReadyToConnectChanged += PortHelper_ReadyToConnectChanged;

            // The subscription above comes after the helper's first readiness check, so this call
            // pulls that initial value into the OK button.
            ToggleReadyStatus();
            // Runs after the helper exists, so selecting the saved type repopulates the port and
            // baud lists before the saved port name and baud rate are applied.
            LoadSettings();
            SetMainFormIcon(this);

            if (!baudRateComboEnabled)
            {
                _cmbBaudRate.Enabled = false;
            }
        }

        /// <summary>
        /// Copies the icon of the process's main window when that handle belongs to a Windows Forms
        /// Form. Any exception is swallowed, so the dialog still opens with its default icon.
        /// </summary>
        private static void SetMainFormIcon(Form @this)
        {
            try
            {
                using (var curProc = System.Diagnostics.Process.GetCurrentProcess())
                {
                    IntPtr mainWindowHandle = curProc.MainWindowHandle;
                    var mainForm = Control.FromHandle(mainWindowHandle) as Form;
                    if (mainForm != null && mainForm.Icon != null)
                    {
                        @this.Icon = mainForm.Icon;
                    }
                }
            }
            catch
            {
            }
        }

        void LoadSettings()
        {
            // Order matters: the type goes first because selecting it fires ConnectionTypeChanged
            // and reloads ports and rates. A saved port name or baud rate missing from the
            // reloaded combo list is ignored by ComboSelector.
            _portHelper.SelectedPortType = _settings.PortType;
            _portHelper.SelectedPortName = _settings.PortName;
            _portHelper.SelectedBaudRate = _settings.BaudRate;
        }

        #endregion

        #region Event handlers

        void PortHelper_ReadyToConnectChanged(object sender, EventArgs e) => ToggleReadyStatus();

        /// <summary>
        /// Copies the helper's flag into the field and the OK button in one step, so the two never
        /// disagree after an event.
        /// </summary>
        void ToggleReadyStatus()
        {
            _readyToConnect = _portHelper.ReadyToConnect;
            btnOk.Enabled = _readyToConnect;
        }

        /// <summary>
        /// Gets if all the settings are set so the device can connect.
        /// </summary>
        public bool ReadyToConnect
        {
            get => _readyToConnect;
            // The setter changes only the field; the OK button keeps its state until the next
            // ToggleReadyStatus call.
            set => _readyToConnect = value;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Saves what the helper shows now, including any change made by the user or by the
            // refresh timer since LoadSettings.
            var s = _settings;
            s.PortType = _portHelper.SelectedPortType;
            s.PortName = _portHelper.SelectedPortName;
            s.BaudRate = _portHelper.SelectedBaudRate;

            DialogResult = DialogResult.OK;
            Close();
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._groupBox1 = new System.Windows.Forms.GroupBox();
            this._lblConn = new System.Windows.Forms.Label();
            this._tbTcpPort = new System.Windows.Forms.TextBox();
            this._cmbConnType = new System.Windows.Forms.ComboBox();
            this._lblBaud = new System.Windows.Forms.Label();
            this._cmbPortName = new System.Windows.Forms.ComboBox();
            this._lblPort = new System.Windows.Forms.Label();
            this._cmbBaudRate = new System.Windows.Forms.ComboBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this._groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _groupBox1
            // 
            this._groupBox1.Controls.Add(this._lblConn);
            this._groupBox1.Controls.Add(this._tbTcpPort);
            this._groupBox1.Controls.Add(this._cmbConnType);
            this._groupBox1.Controls.Add(this._lblBaud);
            this._groupBox1.Controls.Add(this._cmbPortName);
            this._groupBox1.Controls.Add(this._lblPort);
            this._groupBox1.Controls.Add(this._cmbBaudRate);
            this._groupBox1.Location = new System.Drawing.Point(7, 10);
            this._groupBox1.Name = "_groupBox1";
            this._groupBox1.Size = new System.Drawing.Size(316, 136);
            this._groupBox1.TabIndex = 12;
            this._groupBox1.TabStop = false;
            this._groupBox1.Text = "Connection parameters";
            // 
            // _lblConn
            // 
            this._lblConn.AutoSize = true;
            this._lblConn.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblConn.Location = new System.Drawing.Point(15, 29);
            this._lblConn.Name = "_lblConn";
            this._lblConn.Size = new System.Drawing.Size(96, 16);
            this._lblConn.TabIndex = 2;
            this._lblConn.Text = "Connection Type:";
            // 
            // _tbTcpPort
            // 
            this._tbTcpPort.Location = new System.Drawing.Point(133, 61);
            this._tbTcpPort.MaxLength = 5;
            this._tbTcpPort.Name = "_tbTcpPort";
            this._tbTcpPort.Size = new System.Drawing.Size(163, 20);
            this._tbTcpPort.TabIndex = 3;
            // 
            // _cmbConnType
            // 
            this._cmbConnType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbConnType.FormattingEnabled = true;
            this._cmbConnType.Location = new System.Drawing.Point(133, 26);
            this._cmbConnType.Name = "_cmbConnType";
            this._cmbConnType.Size = new System.Drawing.Size(163, 24);
            this._cmbConnType.TabIndex = 0;
            // 
            // _lblBaud
            // 
            this._lblBaud.AutoSize = true;
            this._lblBaud.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblBaud.Location = new System.Drawing.Point(15, 95);
            this._lblBaud.Name = "_lblBaud";
            this._lblBaud.Size = new System.Drawing.Size(62, 16);
            this._lblBaud.TabIndex = 2;
            this._lblBaud.Text = "Baud Rate:";
            // 
            // _cmbPortName
            // 
            this._cmbPortName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbPortName.FormattingEnabled = true;
            this._cmbPortName.Location = new System.Drawing.Point(133, 59);
            this._cmbPortName.Name = "_cmbPortName";
            this._cmbPortName.Size = new System.Drawing.Size(163, 24);
            this._cmbPortName.TabIndex = 0;
            // 
            // _lblPort
            // 
            this._lblPort.AutoSize = true;
            this._lblPort.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblPort.Location = new System.Drawing.Point(15, 62);
            this._lblPort.Name = "_lblPort";
            this._lblPort.Size = new System.Drawing.Size(87, 16);
            this._lblPort.TabIndex = 2;
            this._lblPort.Text = "Port Name/No.:";
            // 
            // _cmbBaudRate
            // 
            this._cmbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbBaudRate.FormattingEnabled = true;
            this._cmbBaudRate.Location = new System.Drawing.Point(133, 92);
            this._cmbBaudRate.Name = "_cmbBaudRate";
            this._cmbBaudRate.Size = new System.Drawing.Size(163, 24);
            this._cmbBaudRate.TabIndex = 0;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(238, 152);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 29);
            this.btnCancel.TabIndex = 13;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(147, 152);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 29);
            this.btnOk.TabIndex = 13;
            this.btnOk.Text = "&Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // ConnectionDialog
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(330, 189);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this._groupBox1);
            this.Font = new System.Drawing.Font("Trebuchet MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "ConnectionDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connect";
            this._groupBox1.ResumeLayout(false);
            this._groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox _groupBox1;
        private System.Windows.Forms.Label _lblConn;
        private System.Windows.Forms.TextBox _tbTcpPort;
        private System.Windows.Forms.ComboBox _cmbConnType;
        private System.Windows.Forms.Label _lblBaud;
        private System.Windows.Forms.ComboBox _cmbPortName;
        private System.Windows.Forms.Label _lblPort;
        private System.Windows.Forms.ComboBox _cmbBaudRate;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
    }
}
