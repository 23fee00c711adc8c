namespace Obtarel.Weld.Configurator.Forms
{
    partial class FlashDumpForm
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FlashDumpForm));
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this._mainTabContainer = new System.Windows.Forms.TabControl();
            this.tabTransfer = new System.Windows.Forms.TabPage();
            this._simpleViewTransferControl = new Obtarel.Weld.Configurator.Controls.TransferControlView();
            this.tabAdvanced = new System.Windows.Forms.TabPage();
            this._tbLog = new System.Windows.Forms.RichTextBox();
            this._btnCancel = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this._cbAutoScroll = new System.Windows.Forms.CheckBox();
            this._advancedViewProgressBar = new System.Windows.Forms.ProgressBar();
            this._groupBox1 = new System.Windows.Forms.GroupBox();
            this._lblConn = new System.Windows.Forms.Label();
            this._tbTcpPort = new System.Windows.Forms.TextBox();
            this._cmbConnType = new System.Windows.Forms.ComboBox();
            this._lblBaud = new System.Windows.Forms.Label();
            this._cmbPortName = new System.Windows.Forms.ComboBox();
            this._lblPort = new System.Windows.Forms.Label();
            this._cmbBaudRate = new System.Windows.Forms.ComboBox();
            this.btnFlashDownload = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this._mainTabContainer.SuspendLayout();
            this.tabTransfer.SuspendLayout();
            this.tabAdvanced.SuspendLayout();
            this._groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(63, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(276, 24);
            this.label1.TabIndex = 16;
            this.label1.Text = "Download entire flash contents";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::Obtarel.Weld.Configurator.Properties.Resources.WelcomeDownload;
            this.pictureBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox1.Location = new System.Drawing.Point(12, 17);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(48, 48);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 15;
            this.pictureBox1.TabStop = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(65, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(646, 37);
            this.label2.TabIndex = 17;
            this.label2.Text = "Use this dialog to download the entire device memory to your computer. Once downloaded, you can send us the file for diagnostics.";
            // 
            // _mainTabContainer
            // 
            this._mainTabContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this._mainTabContainer.Controls.Add(this.tabTransfer);
            this._mainTabContainer.Controls.Add(this.tabAdvanced);
            this._mainTabContainer.ItemSize = new System.Drawing.Size(72, 30);
            this._mainTabContainer.Location = new System.Drawing.Point(10, 80);
            this._mainTabContainer.Name = "_mainTabContainer";
            this._mainTabContainer.SelectedIndex = 0;
            this._mainTabContainer.Size = new System.Drawing.Size(699, 438);
            this._mainTabContainer.TabIndex = 19;
            // 
            // tabTransfer
            // 
            this.tabTransfer.Controls.Add(this._simpleViewTransferControl);
            this.tabTransfer.Location = new System.Drawing.Point(4, 34);
            this.tabTransfer.Name = "tabTransfer";
            this.tabTransfer.Padding = new System.Windows.Forms.Padding(3);
            this.tabTransfer.Size = new System.Drawing.Size(691, 400);
            this.tabTransfer.TabIndex = 1;
            this.tabTransfer.Text = "Connection status";
            this.tabTransfer.UseVisualStyleBackColor = true;
            // 
            // _simpleViewTransferControl
            // 
            this._simpleViewTransferControl.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._simpleViewTransferControl.ButtonStartFromDeviceImage = ((System.Drawing.Bitmap)(resources.GetObject("_simpleViewTransferControl.ButtonStartFromDeviceImage")));
            this._simpleViewTransferControl.ButtonStartToDeviceImage = ((System.Drawing.Bitmap)(resources.GetObject("_simpleViewTransferControl.ButtonStartToDeviceImage")));
            this._simpleViewTransferControl.ButtonStartTransferFromDeviceText = "Start transfer from device";
            this._simpleViewTransferControl.ButtonStartTransferToDeviceText = "Start transfer to device";
            this._simpleViewTransferControl.ButtonStopImage = ((System.Drawing.Bitmap)(resources.GetObject("_simpleViewTransferControl.ButtonStopImage")));
            this._simpleViewTransferControl.ButtonStopTransferText = "Cancel transfer";
            this._simpleViewTransferControl.IsButtonVisible = false;
            this._simpleViewTransferControl.Location = new System.Drawing.Point(52, 102);
            this._simpleViewTransferControl.Name = "_simpleViewTransferControl";
            this._simpleViewTransferControl.NotReadyToStartText = "Device is disconnected. Please plug the device into your PC using the provided USB cable.";
            this._simpleViewTransferControl.Ready = false;
            this._simpleViewTransferControl.ReadyToStartText = "Device is connected. Click the button below to transfer the data.";
            this._simpleViewTransferControl.Size = new System.Drawing.Size(577, 208);
            this._simpleViewTransferControl.TabIndex = 0;
            this._simpleViewTransferControl.TransferActive = false;
            this._simpleViewTransferControl.TransferDeviceToPC = true;
            this._simpleViewTransferControl.TransferFromDeviceInProgress = "Please wait while the data is downloaded from the device.";
            this._simpleViewTransferControl.TransferToDeviceInProgress = "Please wait while the data is transferred to your device.";
            // 
            // tabAdvanced
            // 
            this.tabAdvanced.Controls.Add(this._tbLog);
            this.tabAdvanced.Controls.Add(this._btnCancel);
            this.tabAdvanced.Controls.Add(this.label3);
            this.tabAdvanced.Controls.Add(this._cbAutoScroll);
            this.tabAdvanced.Controls.Add(this._advancedViewProgressBar);
            this.tabAdvanced.Controls.Add(this._groupBox1);
            this.tabAdvanced.Location = new System.Drawing.Point(4, 34);
            this.tabAdvanced.Name = "tabAdvanced";
            this.tabAdvanced.Size = new System.Drawing.Size(691, 400);
            this.tabAdvanced.TabIndex = 2;
            this.tabAdvanced.Text = "[Troubleshooting mode]";
            this.tabAdvanced.UseVisualStyleBackColor = true;
            // 
            // _tbLog
            // 
            this._tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this._tbLog.BackColor = System.Drawing.Color.GhostWhite;
            this._tbLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._tbLog.ForeColor = System.Drawing.Color.SteelBlue;
            this._tbLog.Location = new System.Drawing.Point(345, 49);
            this._tbLog.Name = "_tbLog";
            this._tbLog.Size = new System.Drawing.Size(328, 335);
            this._tbLog.TabIndex = 19;
            this._tbLog.Text = "";
            // 
            // _btnCancel
            // 
            this._btnCancel.Font = new System.Drawing.Font("Trebuchet MS", 9.75F);
            this._btnCancel.Image = global::Obtarel.Weld.Configurator.Properties.Resources.Cancel_64;
            this._btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._btnCancel.Location = new System.Drawing.Point(16, 189);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(316, 53);
            this._btnCancel.TabIndex = 17;
            this._btnCancel.Text = " Cancel transfer";
            this._btnCancel.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._btnCancel.UseVisualStyleBackColor = true;
            this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label3.ForeColor = System.Drawing.Color.DarkRed;
            this.label3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label3.Location = new System.Drawing.Point(12, 313);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(317, 71);
            this.label3.TabIndex = 16;
            this.label3.Text = "PLEASE NOTE: This page should be used only for troubleshooting. Modifying the connection parameters might prevent this tool from connecting to the device.";
            this.label3.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // _cbAutoScroll
            // 
            this._cbAutoScroll.AutoSize = true;
            this._cbAutoScroll.Checked = true;
            this._cbAutoScroll.CheckState = System.Windows.Forms.CheckState.Checked;
            this._cbAutoScroll.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._cbAutoScroll.Location = new System.Drawing.Point(345, 21);
            this._cbAutoScroll.Name = "_cbAutoScroll";
            this._cbAutoScroll.Size = new System.Drawing.Size(150, 22);
            this._cbAutoScroll.TabIndex = 15;
            this._cbAutoScroll.Text = "Auto scroll to last line";
            this._cbAutoScroll.UseVisualStyleBackColor = true;
            this._cbAutoScroll.CheckedChanged += new System.EventHandler(this._cbAutoScroll_CheckedChanged);
            // 
            // _advancedViewProgressBar
            // 
            this._advancedViewProgressBar.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._advancedViewProgressBar.Location = new System.Drawing.Point(16, 158);
            this._advancedViewProgressBar.Name = "_advancedViewProgressBar";
            this._advancedViewProgressBar.Size = new System.Drawing.Size(315, 25);
            this._advancedViewProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this._advancedViewProgressBar.TabIndex = 13;
            this._advancedViewProgressBar.Visible = false;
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
            this._groupBox1.Location = new System.Drawing.Point(15, 14);
            this._groupBox1.Name = "_groupBox1";
            this._groupBox1.Size = new System.Drawing.Size(316, 136);
            this._groupBox1.TabIndex = 11;
            this._groupBox1.TabStop = false;
            this._groupBox1.Text = "Connection parameters";
            // 
            // _lblConn
            // 
            this._lblConn.AutoSize = true;
            this._lblConn.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblConn.Location = new System.Drawing.Point(15, 29);
            this._lblConn.Name = "_lblConn";
            this._lblConn.Size = new System.Drawing.Size(106, 18);
            this._lblConn.TabIndex = 2;
            this._lblConn.Text = "Connection Type:";
            // 
            // _tbTcpPort
            // 
            this._tbTcpPort.Location = new System.Drawing.Point(133, 61);
            this._tbTcpPort.MaxLength = 5;
            this._tbTcpPort.Name = "_tbTcpPort";
            this._tbTcpPort.Size = new System.Drawing.Size(163, 21);
            this._tbTcpPort.TabIndex = 3;
            // 
            // _cmbConnType
            // 
            this._cmbConnType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbConnType.FormattingEnabled = true;
            this._cmbConnType.Location = new System.Drawing.Point(133, 26);
            this._cmbConnType.Name = "_cmbConnType";
            this._cmbConnType.Size = new System.Drawing.Size(163, 26);
            this._cmbConnType.TabIndex = 0;
            // 
            // _lblBaud
            // 
            this._lblBaud.AutoSize = true;
            this._lblBaud.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblBaud.Location = new System.Drawing.Point(15, 95);
            this._lblBaud.Name = "_lblBaud";
            this._lblBaud.Size = new System.Drawing.Size(68, 18);
            this._lblBaud.TabIndex = 2;
            this._lblBaud.Text = "Baud Rate:";
            // 
            // _cmbPortName
            // 
            this._cmbPortName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbPortName.FormattingEnabled = true;
            this._cmbPortName.Location = new System.Drawing.Point(133, 59);
            this._cmbPortName.Name = "_cmbPortName";
            this._cmbPortName.Size = new System.Drawing.Size(163, 26);
            this._cmbPortName.TabIndex = 0;
            // 
            // _lblPort
            // 
            this._lblPort.AutoSize = true;
            this._lblPort.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._lblPort.Location = new System.Drawing.Point(15, 62);
            this._lblPort.Name = "_lblPort";
            this._lblPort.Size = new System.Drawing.Size(94, 18);
            this._lblPort.TabIndex = 2;
            this._lblPort.Text = "Port Name/No.:";
            // 
            // _cmbBaudRate
            // 
            this._cmbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbBaudRate.FormattingEnabled = true;
            this._cmbBaudRate.Location = new System.Drawing.Point(133, 92);
            this._cmbBaudRate.Name = "_cmbBaudRate";
            this._cmbBaudRate.Size = new System.Drawing.Size(163, 26);
            this._cmbBaudRate.TabIndex = 0;
            // 
            // btnFlashDownload
            // 
            this.btnFlashDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnFlashDownload.Enabled = false;
            this.btnFlashDownload.Location = new System.Drawing.Point(505, 524);
            this.btnFlashDownload.Name = "btnFlashDownload";
            this.btnFlashDownload.Size = new System.Drawing.Size(202, 44);
            this.btnFlashDownload.TabIndex = 20;
            this.btnFlashDownload.Text = "Download entire flash";
            this.btnFlashDownload.UseVisualStyleBackColor = true;
            this.btnFlashDownload.Click += new System.EventHandler(this.btnFlashDownload_Click);
            // 
            // FlashDumpForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(721, 577);
            this.Controls.Add(this.btnFlashDownload);
            this.Controls.Add(this._mainTabContainer);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label2);
            this.Font = new System.Drawing.Font("Trebuchet MS", 9F);
            this.Icon = global::Obtarel.Weld.Configurator.Properties.Resources.ApplicationIcon;
            this.Name = "FlashDumpForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Flash dump form";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this._mainTabContainer.ResumeLayout(false);
            this.tabTransfer.ResumeLayout(false);
            this.tabAdvanced.ResumeLayout(false);
            this.tabAdvanced.PerformLayout();
            this._groupBox1.ResumeLayout(false);
            this._groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabControl _mainTabContainer;
        private System.Windows.Forms.TabPage tabTransfer;
        private Obtarel.Weld.Configurator.Controls.TransferControlView _simpleViewTransferControl;
        private System.Windows.Forms.TabPage tabAdvanced;
        private System.Windows.Forms.Button _btnCancel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox _cbAutoScroll;
        private System.Windows.Forms.ProgressBar _advancedViewProgressBar;
        private System.Windows.Forms.GroupBox _groupBox1;
        private System.Windows.Forms.Label _lblConn;
        private System.Windows.Forms.TextBox _tbTcpPort;
        private System.Windows.Forms.ComboBox _cmbConnType;
        private System.Windows.Forms.Label _lblBaud;
        private System.Windows.Forms.ComboBox _cmbPortName;
        private System.Windows.Forms.Label _lblPort;
        private System.Windows.Forms.ComboBox _cmbBaudRate;
        private System.Windows.Forms.Button btnFlashDownload;
        private System.Windows.Forms.RichTextBox _tbLog;
    }
}
