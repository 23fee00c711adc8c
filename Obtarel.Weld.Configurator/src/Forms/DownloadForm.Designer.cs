using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Obtarel.Connections.PortProviders;
using Obtarel.Diagnostics;
using Obtarel.Log4Net;
using Obtarel.Weld.Configurator.Controllers;
using Obtarel.Weld.Configurator.Controls;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using log4net;

namespace Obtarel.Weld.Configurator.Forms
{
	partial class DownloadForm
	{
		private readonly RecordDownloadController _controller;
        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadForm));
        private Obtarel.Connections.ConfigForms.PortDetectionFormHelper _portHelper;
		private const int LogBufferSize = 1024 * 1024;

        private volatile bool _running = false;
		private ProgressUpdateHelper _progressHelper = null;
        private List<RecordListInfo> _records = new List<RecordListInfo>();
        private readonly BackgroundLogWatcher _backgroundLogWatcher = new BackgroundLogWatcher(500, log4net.Core.Level.Debug);

        public event Action UserRecordListDownloadRequest = () => { };
        public event Action UserRecordDownloadRequest = () => { };
        public event Action UserCancelRequest = () => { };

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private Label label1;
        private PictureBox pictureBox1;
        private Label label2;
        private RecListDataGridView recListDataGrid;
        private Button btnRecordsDownload;
        private Button btnRecListDownload;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem optionsToolStripMenuItem;
        private ToolStripMenuItem _troubleshootingModeToolStripMenuItem;
        private TabControl _mainTabContainer;
        private TabPage tabRecordList;
        private TabPage tabTransfer;
        private TabPage tabAdvanced;
        private TransferControlView _simpleViewTransferControl;
        private Label label3;
        private CheckBox _cbAutoScroll;
        private ProgressBar _advancedViewProgressBar;
        private GroupBox _groupBox1;
        private Label _lblConn;
        private TextBox _tbTcpPort;
        private ComboBox _cmbConnType;
        private Label _lblBaud;
        private ComboBox _cmbPortName;
        private Label _lblPort;
        private ComboBox _cmbBaudRate;
        private Button _btnCancel;
        private RichTextBox _tbLog;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadForm));
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnRecordsDownload = new System.Windows.Forms.Button();
            this.btnRecListDownload = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._troubleshootingModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._mainTabContainer = new System.Windows.Forms.TabControl();
            this.tabRecordList = new System.Windows.Forms.TabPage();
            this.recListDataGrid = new Obtarel.Weld.Configurator.Controls.RecListDataGridView();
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
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this._mainTabContainer.SuspendLayout();
            this.tabRecordList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.recListDataGrid)).BeginInit();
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
            this.label1.Location = new System.Drawing.Point(64, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(302, 24);
            this.label1.TabIndex = 13;
            this.label1.Text = "Download records from the device";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::Obtarel.Weld.Configurator.Properties.Resources.WelcomeDownload;
            this.pictureBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox1.Location = new System.Drawing.Point(11, 32);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(48, 48);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 12;
            this.pictureBox1.TabStop = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(66, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(1005, 26);
            this.label2.TabIndex = 14;
            this.label2.Text = "Use this dialog to select records which you want to download to your computer.";
            // 
            // btnRecordsDownload
            // 
            this.btnRecordsDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRecordsDownload.Enabled = false;
            this.btnRecordsDownload.Location = new System.Drawing.Point(868, 723);
            this.btnRecordsDownload.Name = "btnRecordsDownload";
            this.btnRecordsDownload.Size = new System.Drawing.Size(202, 44);
            this.btnRecordsDownload.TabIndex = 16;
            this.btnRecordsDownload.Text = "Download selected records";
            this.btnRecordsDownload.UseVisualStyleBackColor = true;
            this.btnRecordsDownload.Click += new System.EventHandler(this.btnRecordsDownload_Click);
            // 
            // btnRecListDownload
            // 
            this.btnRecListDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRecListDownload.Enabled = false;
            this.btnRecListDownload.Location = new System.Drawing.Point(656, 723);
            this.btnRecListDownload.Name = "btnRecListDownload";
            this.btnRecListDownload.Size = new System.Drawing.Size(202, 44);
            this.btnRecListDownload.TabIndex = 16;
            this.btnRecListDownload.Text = "Refresh record list";
            this.btnRecListDownload.UseVisualStyleBackColor = true;
            this.btnRecListDownload.Click += new System.EventHandler(this.btnRecListDownload_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.optionsToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1082, 24);
            this.menuStrip1.TabIndex = 17;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._troubleshootingModeToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.optionsToolStripMenuItem.Text = "&Options";
            // 
            // _troubleshootingModeToolStripMenuItem
            // 
            this._troubleshootingModeToolStripMenuItem.Name = "_troubleshootingModeToolStripMenuItem";
            this._troubleshootingModeToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            this._troubleshootingModeToolStripMenuItem.Text = "Enable &troubleshooting mode";
            this._troubleshootingModeToolStripMenuItem.Click += new System.EventHandler(this.enableTroubleshootingModeToolStripMenuItem_Click);
            // 
            // _mainTabContainer
            // 
            this._mainTabContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._mainTabContainer.Controls.Add(this.tabRecordList);
            this._mainTabContainer.Controls.Add(this.tabTransfer);
            this._mainTabContainer.Controls.Add(this.tabAdvanced);
            this._mainTabContainer.ItemSize = new System.Drawing.Size(72, 30);
            this._mainTabContainer.Location = new System.Drawing.Point(11, 88);
            this._mainTabContainer.Name = "_mainTabContainer";
            this._mainTabContainer.SelectedIndex = 0;
            this._mainTabContainer.Size = new System.Drawing.Size(1060, 627);
            this._mainTabContainer.TabIndex = 18;
            // 
            // tabRecordList
            // 
            this.tabRecordList.Controls.Add(this.recListDataGrid);
            this.tabRecordList.Location = new System.Drawing.Point(4, 34);
            this.tabRecordList.Name = "tabRecordList";
            this.tabRecordList.Padding = new System.Windows.Forms.Padding(3);
            this.tabRecordList.Size = new System.Drawing.Size(1052, 589);
            this.tabRecordList.TabIndex = 0;
            this.tabRecordList.Text = "Record list";
            this.tabRecordList.UseVisualStyleBackColor = true;
            // 
            // recListDataGrid
            // 
            this.recListDataGrid.AllowUserToAddRows = false;
            this.recListDataGrid.AllowUserToDeleteRows = false;
            this.recListDataGrid.AllowUserToOrderColumns = true;
            this.recListDataGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.recListDataGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells;
            this.recListDataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.recListDataGrid.Location = new System.Drawing.Point(7, 8);
            this.recListDataGrid.Name = "recListDataGrid";
            this.recListDataGrid.RowTemplate.DefaultCellStyle.Padding = new System.Windows.Forms.Padding(1, 2, 1, 2);
            this.recListDataGrid.Size = new System.Drawing.Size(1037, 573);
            this.recListDataGrid.TabIndex = 15;
            // 
            // tabTransfer
            // 
            this.tabTransfer.Controls.Add(this._simpleViewTransferControl);
            this.tabTransfer.Location = new System.Drawing.Point(4, 34);
            this.tabTransfer.Name = "tabTransfer";
            this.tabTransfer.Padding = new System.Windows.Forms.Padding(3);
            this.tabTransfer.Size = new System.Drawing.Size(929, 505);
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
            this._simpleViewTransferControl.Location = new System.Drawing.Point(155, 141);
            this._simpleViewTransferControl.Name = "_simpleViewTransferControl";
            this._simpleViewTransferControl.NotReadyToStartText = "Device is disconnected. Please plug the device into your PC using the provided USB" +
    " cable.";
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
            this.tabAdvanced.Size = new System.Drawing.Size(929, 505);
            this.tabAdvanced.TabIndex = 2;
            this.tabAdvanced.Text = "[Troubleshooting mode]";
            this.tabAdvanced.UseVisualStyleBackColor = true;
            // 
            // _tbLog
            // 
            this._tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._tbLog.BackColor = System.Drawing.Color.GhostWhite;
            this._tbLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._tbLog.ForeColor = System.Drawing.Color.SteelBlue;
            this._tbLog.Location = new System.Drawing.Point(344, 47);
            this._tbLog.Name = "_tbLog";
            this._tbLog.Size = new System.Drawing.Size(573, 446);
            this._tbLog.TabIndex = 18;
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
            this.label3.Location = new System.Drawing.Point(12, 419);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(317, 71);
            this.label3.TabIndex = 16;
            this.label3.Text = "PLEASE NOTE: This page should be used only for troubleshooting. Modifying the conn" +
    "ection parameters might prevent this tool from connecting to the device.";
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
            // DownloadForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1082, 777);
            this.Controls.Add(this.btnRecListDownload);
            this.Controls.Add(this._mainTabContainer);
            this.Controls.Add(this.btnRecordsDownload);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.menuStrip1);
            this.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.Icon = global::Obtarel.Weld.Configurator.Properties.Resources.ApplicationIcon;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "DownloadForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Download";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this._mainTabContainer.ResumeLayout(false);
            this.tabRecordList.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.recListDataGrid)).EndInit();
            this.tabTransfer.ResumeLayout(false);
            this.tabAdvanced.ResumeLayout(false);
            this.tabAdvanced.PerformLayout();
            this._groupBox1.ResumeLayout(false);
            this._groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
