using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    partial class RemoteConfigTabs
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteConfigTabs));
            this.cfgTabs = new System.Windows.Forms.TabControl();
            this.tabWelcome = new System.Windows.Forms.TabPage();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.label78 = new System.Windows.Forms.Label();
            this.label76 = new System.Windows.Forms.Label();
            this.tabStatus = new System.Windows.Forms.TabPage();
            this.zedGraph = new ZedGraph.ZedGraphControl();
            this.newLcdPanel = new System.Windows.Forms.GroupBox();
            this.rackLcd = new System.Windows.Forms.Label();
            this.rackbtnRight = new System.Windows.Forms.Button();
            this.rackbtnEsc = new System.Windows.Forms.Button();
            this.rackbtnDown = new System.Windows.Forms.Button();
            this.rackbtnEnt = new System.Windows.Forms.Button();
            this.rackbtnLeft = new System.Windows.Forms.Button();
            this.rackbtnUp = new System.Windows.Forms.Button();
            this.grpMeasurements = new System.Windows.Forms.GroupBox();
            this.btnActivateAdmin = new System.Windows.Forms.Button();
            this.btnPmuLogEnable = new System.Windows.Forms.Button();
            this.lblIzero = new System.Windows.Forms.Label();
            this.lblI3 = new System.Windows.Forms.Label();
            this.lblUzero = new System.Windows.Forms.Label();
            this.vectorDiagram = new Obtarel.WinForms.Controls.VectorDiagram();
            this.lblU3 = new System.Windows.Forms.Label();
            this.label86 = new System.Windows.Forms.Label();
            this.label71 = new System.Windows.Forms.Label();
            this.label85 = new System.Windows.Forms.Label();
            this.label65 = new System.Windows.Forms.Label();
            this.lblQ = new System.Windows.Forms.Label();
            this.lblIneg = new System.Windows.Forms.Label();
            this.lblI2 = new System.Windows.Forms.Label();
            this.lblUneg = new System.Windows.Forms.Label();
            this.lblU2 = new System.Windows.Forms.Label();
            this.label75 = new System.Windows.Forms.Label();
            this.label82 = new System.Windows.Forms.Label();
            this.label69 = new System.Windows.Forms.Label();
            this.label81 = new System.Windows.Forms.Label();
            this.label63 = new System.Windows.Forms.Label();
            this.lblFreq = new System.Windows.Forms.Label();
            this.label64 = new System.Windows.Forms.Label();
            this.lblP = new System.Windows.Forms.Label();
            this.label73 = new System.Windows.Forms.Label();
            this.lblIpos = new System.Windows.Forms.Label();
            this.lblI1 = new System.Windows.Forms.Label();
            this.label79 = new System.Windows.Forms.Label();
            this.label67 = new System.Windows.Forms.Label();
            this.lblUpos = new System.Windows.Forms.Label();
            this.label77 = new System.Windows.Forms.Label();
            this.lblSync = new System.Windows.Forms.Label();
            this.lblUtc = new System.Windows.Forms.Label();
            this.lblU1 = new System.Windows.Forms.Label();
            this.label66 = new System.Windows.Forms.Label();
            this.label62 = new System.Windows.Forms.Label();
            this.label61 = new System.Windows.Forms.Label();
            this.panelAvgCounts = new System.Windows.Forms.Panel();
            this.label72 = new System.Windows.Forms.Label();
            this.label93 = new System.Windows.Forms.Label();
            this.label68 = new System.Windows.Forms.Label();
            this.label87 = new System.Windows.Forms.Label();
            this.lblINavg = new System.Windows.Forms.Label();
            this.label84 = new System.Windows.Forms.Label();
            this.lblUNavg = new System.Windows.Forms.Label();
            this.label74 = new System.Windows.Forms.Label();
            this.lblI3avg = new System.Windows.Forms.Label();
            this.label80 = new System.Windows.Forms.Label();
            this.lblU3avg = new System.Windows.Forms.Label();
            this.label89 = new System.Windows.Forms.Label();
            this.lblI2avg = new System.Windows.Forms.Label();
            this.label83 = new System.Windows.Forms.Label();
            this.lblU2avg = new System.Windows.Forms.Label();
            this.lblU1avg = new System.Windows.Forms.Label();
            this.lblI1avg = new System.Windows.Forms.Label();
            this.tabLcdScreen = new System.Windows.Forms.TabPage();
            this.oldKeyboardPanel = new System.Windows.Forms.Panel();
            this.btnFoto = new System.Windows.Forms.Button();
            this.lblLastTimeRefreshed = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.lcdScreen = new Obtarel.Pmu.ManagementConsole.Controls.Lcd();
            this.btnLE = new System.Windows.Forms.Button();
            this.btnRI = new System.Windows.Forms.Button();
            this.btnDN = new System.Windows.Forms.Button();
            this.btnENT = new System.Windows.Forms.Button();
            this.btnUP = new System.Windows.Forms.Button();
            this.btnMENU = new System.Windows.Forms.Button();
            this.btnF1 = new System.Windows.Forms.Button();
            this.btnF2 = new System.Windows.Forms.Button();
            this.btnF3 = new System.Windows.Forms.Button();
            this.btnF4 = new System.Windows.Forms.Button();
            this.btnESC = new System.Windows.Forms.Button();
            this.btnOFF = new System.Windows.Forms.Button();
            this.btnF5 = new System.Windows.Forms.Button();
            this.btnF6 = new System.Windows.Forms.Button();
            this.btnF7 = new System.Windows.Forms.Button();
            this.btnLight = new System.Windows.Forms.Button();
            this.tabC37Cfg = new System.Windows.Forms.TabPage();
            this.cfgC37Panel = new System.Windows.Forms.Panel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.grpLinkA = new System.Windows.Forms.GroupBox();
            this.linkAcfg = new Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg();
            this.grpLinkB = new System.Windows.Forms.GroupBox();
            this.linkBcfg = new Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg();
            this.grpLinkC = new System.Windows.Forms.GroupBox();
            this.linkCcfg = new Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg();
            this.grpLinkD = new System.Windows.Forms.GroupBox();
            this.linkDcfg = new Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg();
            this.grpEth = new System.Windows.Forms.GroupBox();
            this.tbMac = new System.Windows.Forms.MaskedTextBox();
            this.label39 = new System.Windows.Forms.Label();
            this.cbEthMedium = new System.Windows.Forms.ComboBox();
            this.cbDHCP = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.tbDeviceIP = new System.Windows.Forms.TextBox();
            this.tbDeviceSubnet = new System.Windows.Forms.TextBox();
            this.tbDeviceGateway = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.tabAlvedexCfg = new System.Windows.Forms.TabPage();
            this.cfgAlvedexPanel = new System.Windows.Forms.Panel();
            this.grpSerial = new System.Windows.Forms.GroupBox();
            this.tbSerialNo = new System.Windows.Forms.MaskedTextBox();
            this.label50 = new System.Windows.Forms.Label();
            this.grpWam = new System.Windows.Forms.GroupBox();
            this.tbWamPmuId = new System.Windows.Forms.NumericUpDown();
            this.tbWamEthPort = new System.Windows.Forms.NumericUpDown();
            this.label25 = new System.Windows.Forms.Label();
            this.tbWamGprsPort = new System.Windows.Forms.NumericUpDown();
            this.label13 = new System.Windows.Forms.Label();
            this.tbWamPdcIp = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.label23 = new System.Windows.Forms.Label();
            this.grpGprs = new System.Windows.Forms.GroupBox();
            this.cbWamLinkType = new System.Windows.Forms.ComboBox();
            this.label24 = new System.Windows.Forms.Label();
            this.cbMobileTechType = new System.Windows.Forms.ComboBox();
            this.label70 = new System.Windows.Forms.Label();
            this.tbPin = new System.Windows.Forms.MaskedTextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.tbUsername = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.tbApn = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tabMeasSetup = new System.Windows.Forms.TabPage();
            this.cfgMeasSetupPanel = new System.Windows.Forms.Panel();
            this.grpMeasSetupFreq = new System.Windows.Forms.GroupBox();
            this.cbFreqGrid = new System.Windows.Forms.ComboBox();
            this.label46 = new System.Windows.Forms.Label();
            this.cbFreqCalcAlgorithm = new System.Windows.Forms.ComboBox();
            this.label44 = new System.Windows.Forms.Label();
            this.cbFreqSyncChannel = new System.Windows.Forms.ComboBox();
            this.label43 = new System.Windows.Forms.Label();
            this.grpMeasSetupCurrent = new System.Windows.Forms.GroupBox();
            this.cbSplitCore = new System.Windows.Forms.CheckBox();
            this.tbCTprimary = new System.Windows.Forms.NumericUpDown();
            this.cbCTsecondary = new System.Windows.Forms.ComboBox();
            this.cbCTunits = new System.Windows.Forms.ComboBox();
            this.cbIRange = new System.Windows.Forms.ComboBox();
            this.label35 = new System.Windows.Forms.Label();
            this.label47 = new System.Windows.Forms.Label();
            this.label49 = new System.Windows.Forms.Label();
            this.grpMeasSetupVoltage = new System.Windows.Forms.GroupBox();
            this.cbUwiring = new System.Windows.Forms.ComboBox();
            this.label45 = new System.Windows.Forms.Label();
            this.cbVTenabled = new System.Windows.Forms.CheckBox();
            this.tbUnominal = new System.Windows.Forms.NumericUpDown();
            this.tbVTprimary = new System.Windows.Forms.NumericUpDown();
            this.tbVTsecondary = new System.Windows.Forms.NumericUpDown();
            this.cbVTunits = new System.Windows.Forms.ComboBox();
            this.cbUrange = new System.Windows.Forms.ComboBox();
            this.label34 = new System.Windows.Forms.Label();
            this.lblRangeType = new System.Windows.Forms.Label();
            this.label41 = new System.Windows.Forms.Label();
            this.label33 = new System.Windows.Forms.Label();
            this.lblVTunit = new System.Windows.Forms.Label();
            this.label38 = new System.Windows.Forms.Label();
            this.label40 = new System.Windows.Forms.Label();
            this.lblVinputRange = new System.Windows.Forms.Label();
            this.label37 = new System.Windows.Forms.Label();
            this.tabRewiring = new System.Windows.Forms.TabPage();
            this.btnReset = new System.Windows.Forms.Button();
            this.lblRewiringExplain = new System.Windows.Forms.Label();
            this.grpRewireCurrent = new System.Windows.Forms.GroupBox();
            this.cmbInvertI4 = new System.Windows.Forms.ComboBox();
            this.cmbInvertI3 = new System.Windows.Forms.ComboBox();
            this.cmbInvertI2 = new System.Windows.Forms.ComboBox();
            this.cmbInvertI1 = new System.Windows.Forms.ComboBox();
            this.cmbRewireI4src = new System.Windows.Forms.ComboBox();
            this.cmbRewireI3src = new System.Windows.Forms.ComboBox();
            this.cmbRewireI2src = new System.Windows.Forms.ComboBox();
            this.cmbRewireI1src = new System.Windows.Forms.ComboBox();
            this.label53 = new System.Windows.Forms.Label();
            this.label54 = new System.Windows.Forms.Label();
            this.label55 = new System.Windows.Forms.Label();
            this.label56 = new System.Windows.Forms.Label();
            this.label57 = new System.Windows.Forms.Label();
            this.label58 = new System.Windows.Forms.Label();
            this.label59 = new System.Windows.Forms.Label();
            this.label60 = new System.Windows.Forms.Label();
            this.grpRewireVoltage = new System.Windows.Forms.GroupBox();
            this.cmbInvertU4 = new System.Windows.Forms.ComboBox();
            this.cmbInvertU3 = new System.Windows.Forms.ComboBox();
            this.cmbInvertU2 = new System.Windows.Forms.ComboBox();
            this.cmbInvertU1 = new System.Windows.Forms.ComboBox();
            this.cmbRewireU4src = new System.Windows.Forms.ComboBox();
            this.cmbRewireU3src = new System.Windows.Forms.ComboBox();
            this.cmbRewireU2src = new System.Windows.Forms.ComboBox();
            this.cmbRewireU1src = new System.Windows.Forms.ComboBox();
            this.label52 = new System.Windows.Forms.Label();
            this.label31 = new System.Windows.Forms.Label();
            this.label29 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.label32 = new System.Windows.Forms.Label();
            this.label30 = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.label28 = new System.Windows.Forms.Label();
            this.tabDigitals = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupDigInputs = new System.Windows.Forms.GroupBox();
            this.di4_1 = new System.Windows.Forms.Label();
            this.di3_1 = new System.Windows.Forms.Label();
            this.di2_1 = new System.Windows.Forms.Label();
            this.di1_1 = new System.Windows.Forms.Label();
            this.di4_0 = new System.Windows.Forms.Label();
            this.di3_0 = new System.Windows.Forms.Label();
            this.di2_0 = new System.Windows.Forms.Label();
            this.di1_0 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.groupDigOutputs = new System.Windows.Forms.GroupBox();
            this.do4_1 = new System.Windows.Forms.Label();
            this.do3_1 = new System.Windows.Forms.Label();
            this.do2_1 = new System.Windows.Forms.Label();
            this.do1_1 = new System.Windows.Forms.Label();
            this.do4_0 = new System.Windows.Forms.Label();
            this.do3_0 = new System.Windows.Forms.Label();
            this.do2_0 = new System.Windows.Forms.Label();
            this.do1_0 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.grpDigitals = new System.Windows.Forms.GroupBox();
            this.cbDig4 = new System.Windows.Forms.ComboBox();
            this.label51 = new System.Windows.Forms.Label();
            this.cbDig3 = new System.Windows.Forms.ComboBox();
            this.label48 = new System.Windows.Forms.Label();
            this.cbDig2 = new System.Windows.Forms.ComboBox();
            this.label42 = new System.Windows.Forms.Label();
            this.cbDig1 = new System.Windows.Forms.ComboBox();
            this.label36 = new System.Windows.Forms.Label();
            this.tabLogs = new System.Windows.Forms.TabPage();
            this.cbAutoScroll = new System.Windows.Forms.CheckBox();
            this.tbUserLog = new Obtarel.WinForms.Controls.RichTextBoxFast();
            this.btnEnableLogging = new System.Windows.Forms.Button();
            this.tooltip = new System.Windows.Forms.ToolTip(this.components);
            this.cfgTabs.SuspendLayout();
            this.tabWelcome.SuspendLayout();
            this.tabStatus.SuspendLayout();
            this.newLcdPanel.SuspendLayout();
            this.grpMeasurements.SuspendLayout();
            this.panelAvgCounts.SuspendLayout();
            this.tabLcdScreen.SuspendLayout();
            this.oldKeyboardPanel.SuspendLayout();
            this.tabC37Cfg.SuspendLayout();
            this.cfgC37Panel.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.grpLinkA.SuspendLayout();
            this.grpLinkB.SuspendLayout();
            this.grpLinkC.SuspendLayout();
            this.grpLinkD.SuspendLayout();
            this.grpEth.SuspendLayout();
            this.tabAlvedexCfg.SuspendLayout();
            this.cfgAlvedexPanel.SuspendLayout();
            this.grpSerial.SuspendLayout();
            this.grpWam.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbWamPmuId)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbWamEthPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbWamGprsPort)).BeginInit();
            this.grpGprs.SuspendLayout();
            this.tabMeasSetup.SuspendLayout();
            this.cfgMeasSetupPanel.SuspendLayout();
            this.grpMeasSetupFreq.SuspendLayout();
            this.grpMeasSetupCurrent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbCTprimary)).BeginInit();
            this.grpMeasSetupVoltage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbUnominal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbVTprimary)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbVTsecondary)).BeginInit();
            this.tabRewiring.SuspendLayout();
            this.grpRewireCurrent.SuspendLayout();
            this.grpRewireVoltage.SuspendLayout();
            this.tabDigitals.SuspendLayout();
            this.groupDigInputs.SuspendLayout();
            this.groupDigOutputs.SuspendLayout();
            this.grpDigitals.SuspendLayout();
            this.tabLogs.SuspendLayout();
            this.SuspendLayout();
            // 
            // cfgTabs
            // 
            this.cfgTabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cfgTabs.Controls.Add(this.tabWelcome);
            this.cfgTabs.Controls.Add(this.tabStatus);
            this.cfgTabs.Controls.Add(this.tabLcdScreen);
            this.cfgTabs.Controls.Add(this.tabC37Cfg);
            this.cfgTabs.Controls.Add(this.tabAlvedexCfg);
            this.cfgTabs.Controls.Add(this.tabMeasSetup);
            this.cfgTabs.Controls.Add(this.tabRewiring);
            this.cfgTabs.Controls.Add(this.tabDigitals);
            this.cfgTabs.Controls.Add(this.tabLogs);
            this.cfgTabs.Cursor = System.Windows.Forms.Cursors.Hand;
            this.cfgTabs.HotTrack = true;
            this.cfgTabs.ItemSize = new System.Drawing.Size(108, 30);
            this.cfgTabs.Location = new System.Drawing.Point(1, 1);
            this.cfgTabs.Name = "cfgTabs";
            this.cfgTabs.SelectedIndex = 0;
            this.cfgTabs.Size = new System.Drawing.Size(599, 749);
            this.cfgTabs.TabIndex = 10;
            // 
            // tabWelcome
            // 
            this.tabWelcome.BackColor = System.Drawing.Color.White;
            this.tabWelcome.Controls.Add(this.linkLabel1);
            this.tabWelcome.Controls.Add(this.label78);
            this.tabWelcome.Controls.Add(this.label76);
            this.tabWelcome.Location = new System.Drawing.Point(4, 34);
            this.tabWelcome.Name = "tabWelcome";
            this.tabWelcome.Size = new System.Drawing.Size(591, 711);
            this.tabWelcome.TabIndex = 7;
            this.tabWelcome.Text = "Welcome";
            // 
            // linkLabel1
            // 
            this.linkLabel1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.linkLabel1.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkLabel1.ForeColor = System.Drawing.Color.DimGray;
            this.linkLabel1.LinkArea = new System.Windows.Forms.LinkArea(6, 15);
            this.linkLabel1.LinkColor = System.Drawing.Color.CornflowerBlue;
            this.linkLabel1.Location = new System.Drawing.Point(89, 380);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(423, 60);
            this.linkLabel1.TabIndex = 1;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Visit www.pmu.example for support information and the latest version of this tool" +
    ".";
            this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkLabel1.UseCompatibleTextRendering = true;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel_LinkClicked);
            // 
            // label78
            // 
            this.label78.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label78.Font = new System.Drawing.Font("Trebuchet MS", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label78.Location = new System.Drawing.Point(68, 272);
            this.label78.Name = "label78";
            this.label78.Size = new System.Drawing.Size(465, 45);
            this.label78.TabIndex = 0;
            this.label78.Text = "ALVEDEX PMU Configuration Tool";
            this.label78.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label76
            // 
            this.label76.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label76.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label76.Location = new System.Drawing.Point(54, 318);
            this.label76.Name = "label76";
            this.label76.Size = new System.Drawing.Size(494, 59);
            this.label76.TabIndex = 0;
            this.label76.Text = "Please connect your PMU device to this computer using the provided cable, and the" +
    "n click Connect to begin.";
            this.label76.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tabStatus
            // 
            this.tabStatus.Controls.Add(this.zedGraph);
            this.tabStatus.Controls.Add(this.newLcdPanel);
            this.tabStatus.Controls.Add(this.grpMeasurements);
            this.tabStatus.Controls.Add(this.panelAvgCounts);
            this.tabStatus.Location = new System.Drawing.Point(4, 34);
            this.tabStatus.Name = "tabStatus";
            this.tabStatus.Size = new System.Drawing.Size(591, 711);
            this.tabStatus.TabIndex = 6;
            this.tabStatus.Text = "Status";
            this.tabStatus.UseVisualStyleBackColor = true;
            this.tabStatus.Click += new System.EventHandler(this.tabStatus_Click);
            // 
            // zedGraph
            // 
            this.zedGraph.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.zedGraph.BackColor = System.Drawing.Color.Transparent;
            this.zedGraph.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.zedGraph.Location = new System.Drawing.Point(7, 430);
            this.zedGraph.Margin = new System.Windows.Forms.Padding(3, 145, 3, 145);
            this.zedGraph.Name = "zedGraph";
            this.zedGraph.ScrollGrace = 0D;
            this.zedGraph.ScrollMaxX = 0D;
            this.zedGraph.ScrollMaxY = 0D;
            this.zedGraph.ScrollMaxY2 = 0D;
            this.zedGraph.ScrollMinX = 0D;
            this.zedGraph.ScrollMinY = 0D;
            this.zedGraph.ScrollMinY2 = 0D;
            this.zedGraph.Size = new System.Drawing.Size(457, 275);
            this.zedGraph.TabIndex = 52;
            // 
            // newLcdPanel
            // 
            this.newLcdPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.newLcdPanel.Controls.Add(this.rackLcd);
            this.newLcdPanel.Controls.Add(this.rackbtnRight);
            this.newLcdPanel.Controls.Add(this.rackbtnEsc);
            this.newLcdPanel.Controls.Add(this.rackbtnDown);
            this.newLcdPanel.Controls.Add(this.rackbtnEnt);
            this.newLcdPanel.Controls.Add(this.rackbtnLeft);
            this.newLcdPanel.Controls.Add(this.rackbtnUp);
            this.newLcdPanel.Location = new System.Drawing.Point(7, 4);
            this.newLcdPanel.Name = "newLcdPanel";
            this.newLcdPanel.Size = new System.Drawing.Size(574, 107);
            this.newLcdPanel.TabIndex = 51;
            this.newLcdPanel.TabStop = false;
            // 
            // rackLcd
            // 
            this.rackLcd.BackColor = System.Drawing.Color.SteelBlue;
            this.rackLcd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.rackLcd.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackLcd.Font = new System.Drawing.Font("Lucida Console", 21.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rackLcd.ForeColor = System.Drawing.Color.White;
            this.rackLcd.Location = new System.Drawing.Point(10, 17);
            this.rackLcd.Name = "rackLcd";
            this.rackLcd.Padding = new System.Windows.Forms.Padding(4, 4, 0, 0);
            this.rackLcd.Size = new System.Drawing.Size(360, 78);
            this.rackLcd.TabIndex = 41;
            this.rackLcd.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // rackbtnRight
            // 
            this.rackbtnRight.BackColor = System.Drawing.Color.White;
            this.rackbtnRight.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackbtnRight.FlatAppearance.BorderSize = 0;
            this.rackbtnRight.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.rackbtnRight.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.rackbtnRight.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rackbtnRight.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.right;
            this.rackbtnRight.Location = new System.Drawing.Point(464, 58);
            this.rackbtnRight.Name = "rackbtnRight";
            this.rackbtnRight.Size = new System.Drawing.Size(38, 36);
            this.rackbtnRight.TabIndex = 42;
            this.rackbtnRight.UseVisualStyleBackColor = false;
            // 
            // rackbtnEsc
            // 
            this.rackbtnEsc.BackColor = System.Drawing.Color.White;
            this.rackbtnEsc.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackbtnEsc.FlatAppearance.BorderSize = 0;
            this.rackbtnEsc.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.rackbtnEsc.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.rackbtnEsc.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rackbtnEsc.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.esc;
            this.rackbtnEsc.Location = new System.Drawing.Point(382, 19);
            this.rackbtnEsc.Name = "rackbtnEsc";
            this.rackbtnEsc.Size = new System.Drawing.Size(38, 36);
            this.rackbtnEsc.TabIndex = 47;
            this.rackbtnEsc.UseVisualStyleBackColor = false;
            // 
            // rackbtnDown
            // 
            this.rackbtnDown.BackColor = System.Drawing.Color.White;
            this.rackbtnDown.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackbtnDown.FlatAppearance.BorderSize = 0;
            this.rackbtnDown.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.rackbtnDown.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.rackbtnDown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rackbtnDown.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.down;
            this.rackbtnDown.Location = new System.Drawing.Point(423, 58);
            this.rackbtnDown.Name = "rackbtnDown";
            this.rackbtnDown.Size = new System.Drawing.Size(38, 36);
            this.rackbtnDown.TabIndex = 43;
            this.rackbtnDown.UseVisualStyleBackColor = false;
            // 
            // rackbtnEnt
            // 
            this.rackbtnEnt.BackColor = System.Drawing.Color.White;
            this.rackbtnEnt.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackbtnEnt.FlatAppearance.BorderSize = 0;
            this.rackbtnEnt.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.rackbtnEnt.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.rackbtnEnt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rackbtnEnt.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.ent;
            this.rackbtnEnt.Location = new System.Drawing.Point(464, 19);
            this.rackbtnEnt.Name = "rackbtnEnt";
            this.rackbtnEnt.Size = new System.Drawing.Size(38, 36);
            this.rackbtnEnt.TabIndex = 46;
            this.rackbtnEnt.UseVisualStyleBackColor = false;
            // 
            // rackbtnLeft
            // 
            this.rackbtnLeft.BackColor = System.Drawing.Color.White;
            this.rackbtnLeft.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackbtnLeft.FlatAppearance.BorderSize = 0;
            this.rackbtnLeft.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.rackbtnLeft.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.rackbtnLeft.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rackbtnLeft.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.left;
            this.rackbtnLeft.Location = new System.Drawing.Point(382, 58);
            this.rackbtnLeft.Name = "rackbtnLeft";
            this.rackbtnLeft.Size = new System.Drawing.Size(38, 36);
            this.rackbtnLeft.TabIndex = 44;
            this.rackbtnLeft.UseVisualStyleBackColor = false;
            // 
            // rackbtnUp
            // 
            this.rackbtnUp.BackColor = System.Drawing.Color.White;
            this.rackbtnUp.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rackbtnUp.FlatAppearance.BorderSize = 0;
            this.rackbtnUp.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.rackbtnUp.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.rackbtnUp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rackbtnUp.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.up;
            this.rackbtnUp.Location = new System.Drawing.Point(423, 19);
            this.rackbtnUp.Name = "rackbtnUp";
            this.rackbtnUp.Size = new System.Drawing.Size(38, 36);
            this.rackbtnUp.TabIndex = 45;
            this.rackbtnUp.UseVisualStyleBackColor = false;
            // 
            // grpMeasurements
            // 
            this.grpMeasurements.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpMeasurements.Controls.Add(this.btnActivateAdmin);
            this.grpMeasurements.Controls.Add(this.btnPmuLogEnable);
            this.grpMeasurements.Controls.Add(this.lblIzero);
            this.grpMeasurements.Controls.Add(this.lblI3);
            this.grpMeasurements.Controls.Add(this.lblUzero);
            this.grpMeasurements.Controls.Add(this.vectorDiagram);
            this.grpMeasurements.Controls.Add(this.lblU3);
            this.grpMeasurements.Controls.Add(this.label86);
            this.grpMeasurements.Controls.Add(this.label71);
            this.grpMeasurements.Controls.Add(this.label85);
            this.grpMeasurements.Controls.Add(this.label65);
            this.grpMeasurements.Controls.Add(this.lblQ);
            this.grpMeasurements.Controls.Add(this.lblIneg);
            this.grpMeasurements.Controls.Add(this.lblI2);
            this.grpMeasurements.Controls.Add(this.lblUneg);
            this.grpMeasurements.Controls.Add(this.lblU2);
            this.grpMeasurements.Controls.Add(this.label75);
            this.grpMeasurements.Controls.Add(this.label82);
            this.grpMeasurements.Controls.Add(this.label69);
            this.grpMeasurements.Controls.Add(this.label81);
            this.grpMeasurements.Controls.Add(this.label63);
            this.grpMeasurements.Controls.Add(this.lblFreq);
            this.grpMeasurements.Controls.Add(this.label64);
            this.grpMeasurements.Controls.Add(this.lblP);
            this.grpMeasurements.Controls.Add(this.label73);
            this.grpMeasurements.Controls.Add(this.lblIpos);
            this.grpMeasurements.Controls.Add(this.lblI1);
            this.grpMeasurements.Controls.Add(this.label79);
            this.grpMeasurements.Controls.Add(this.label67);
            this.grpMeasurements.Controls.Add(this.lblUpos);
            this.grpMeasurements.Controls.Add(this.label77);
            this.grpMeasurements.Controls.Add(this.lblSync);
            this.grpMeasurements.Controls.Add(this.lblUtc);
            this.grpMeasurements.Controls.Add(this.lblU1);
            this.grpMeasurements.Controls.Add(this.label66);
            this.grpMeasurements.Controls.Add(this.label62);
            this.grpMeasurements.Controls.Add(this.label61);
            this.grpMeasurements.Location = new System.Drawing.Point(7, 114);
            this.grpMeasurements.Name = "grpMeasurements";
            this.grpMeasurements.Size = new System.Drawing.Size(574, 310);
            this.grpMeasurements.TabIndex = 2;
            this.grpMeasurements.TabStop = false;
            this.grpMeasurements.Enter += new System.EventHandler(this.grpMeasurements_Enter);
            // 
            // btnActivateAdmin
            // 
            this.btnActivateAdmin.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnActivateAdmin.ForeColor = System.Drawing.Color.DarkRed;
            this.btnActivateAdmin.Location = new System.Drawing.Point(393, 257);
            this.btnActivateAdmin.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnActivateAdmin.Name = "btnActivateAdmin";
            this.btnActivateAdmin.Size = new System.Drawing.Size(100, 33);
            this.btnActivateAdmin.TabIndex = 52;
            this.btnActivateAdmin.Text = "ADMIN MODE";
            this.btnActivateAdmin.UseVisualStyleBackColor = true;
            this.btnActivateAdmin.Click += new System.EventHandler(this.btnActivateAdmin_Click);
            // 
            // btnPmuLogEnable
            // 
            this.btnPmuLogEnable.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnPmuLogEnable.ForeColor = System.Drawing.Color.DarkRed;
            this.btnPmuLogEnable.Location = new System.Drawing.Point(287, 257);
            this.btnPmuLogEnable.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnPmuLogEnable.Name = "btnPmuLogEnable";
            this.btnPmuLogEnable.Size = new System.Drawing.Size(100, 33);
            this.btnPmuLogEnable.TabIndex = 52;
            this.btnPmuLogEnable.Text = "ENABLE LOGS";
            this.btnPmuLogEnable.UseVisualStyleBackColor = true;
            this.btnPmuLogEnable.Click += new System.EventHandler(this.btnPmuLogEnable_Click);
            // 
            // lblIzero
            // 
            this.lblIzero.AutoSize = true;
            this.lblIzero.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIzero.Location = new System.Drawing.Point(474, 165);
            this.lblIzero.Name = "lblIzero";
            this.lblIzero.Size = new System.Drawing.Size(38, 18);
            this.lblIzero.TabIndex = 1;
            this.lblIzero.Text = "0.0 A";
            // 
            // lblI3
            // 
            this.lblI3.AutoSize = true;
            this.lblI3.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblI3.Location = new System.Drawing.Point(315, 167);
            this.lblI3.Name = "lblI3";
            this.lblI3.Size = new System.Drawing.Size(38, 18);
            this.lblI3.TabIndex = 1;
            this.lblI3.Text = "0.0 A";
            // 
            // lblUzero
            // 
            this.lblUzero.AutoSize = true;
            this.lblUzero.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUzero.Location = new System.Drawing.Point(474, 103);
            this.lblUzero.Name = "lblUzero";
            this.lblUzero.Size = new System.Drawing.Size(38, 18);
            this.lblUzero.TabIndex = 1;
            this.lblUzero.Text = "0.0 V";
            // 
            // vectorDiagram
            // 
            this.vectorDiagram.AxisTextColor = System.Drawing.Color.DarkGray;
            this.vectorDiagram.Location = new System.Drawing.Point(5, 12);
            this.vectorDiagram.MajorGridlinesColor = System.Drawing.Color.DarkGray;
            this.vectorDiagram.MinorGridlinesColor = System.Drawing.Color.LightGray;
            this.vectorDiagram.Name = "vectorDiagram";
            this.vectorDiagram.Size = new System.Drawing.Size(263, 291);
            this.vectorDiagram.TabIndex = 0;
            // 
            // lblU3
            // 
            this.lblU3.AutoSize = true;
            this.lblU3.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblU3.Location = new System.Drawing.Point(315, 103);
            this.lblU3.Name = "lblU3";
            this.lblU3.Size = new System.Drawing.Size(38, 18);
            this.lblU3.TabIndex = 1;
            this.lblU3.Text = "0.0 V";
            // 
            // label86
            // 
            this.label86.AutoSize = true;
            this.label86.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label86.Location = new System.Drawing.Point(445, 165);
            this.label86.Name = "label86";
            this.label86.Size = new System.Drawing.Size(19, 18);
            this.label86.TabIndex = 1;
            this.label86.Text = "Io";
            // 
            // label71
            // 
            this.label71.AutoSize = true;
            this.label71.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label71.Location = new System.Drawing.Point(286, 167);
            this.label71.Name = "label71";
            this.label71.Size = new System.Drawing.Size(20, 18);
            this.label71.TabIndex = 1;
            this.label71.Text = "I3";
            // 
            // label85
            // 
            this.label85.AutoSize = true;
            this.label85.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label85.Location = new System.Drawing.Point(443, 103);
            this.label85.Name = "label85";
            this.label85.Size = new System.Drawing.Size(24, 18);
            this.label85.TabIndex = 1;
            this.label85.Text = "Uo";
            // 
            // label65
            // 
            this.label65.AutoSize = true;
            this.label65.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label65.Location = new System.Drawing.Point(284, 103);
            this.label65.Name = "label65";
            this.label65.Size = new System.Drawing.Size(25, 18);
            this.label65.TabIndex = 1;
            this.label65.Text = "U3";
            // 
            // lblQ
            // 
            this.lblQ.AutoSize = true;
            this.lblQ.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblQ.Location = new System.Drawing.Point(472, 216);
            this.lblQ.Name = "lblQ";
            this.lblQ.Size = new System.Drawing.Size(50, 18);
            this.lblQ.TabIndex = 1;
            this.lblQ.Text = "0.0 VAr";
            // 
            // lblIneg
            // 
            this.lblIneg.AutoSize = true;
            this.lblIneg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIneg.Location = new System.Drawing.Point(474, 149);
            this.lblIneg.Name = "lblIneg";
            this.lblIneg.Size = new System.Drawing.Size(38, 18);
            this.lblIneg.TabIndex = 1;
            this.lblIneg.Text = "0.0 A";
            // 
            // lblI2
            // 
            this.lblI2.AutoSize = true;
            this.lblI2.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblI2.Location = new System.Drawing.Point(315, 151);
            this.lblI2.Name = "lblI2";
            this.lblI2.Size = new System.Drawing.Size(38, 18);
            this.lblI2.TabIndex = 1;
            this.lblI2.Text = "0.0 A";
            // 
            // lblUneg
            // 
            this.lblUneg.AutoSize = true;
            this.lblUneg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUneg.Location = new System.Drawing.Point(474, 88);
            this.lblUneg.Name = "lblUneg";
            this.lblUneg.Size = new System.Drawing.Size(38, 18);
            this.lblUneg.TabIndex = 1;
            this.lblUneg.Text = "0.0 V";
            // 
            // lblU2
            // 
            this.lblU2.AutoSize = true;
            this.lblU2.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblU2.Location = new System.Drawing.Point(315, 88);
            this.lblU2.Name = "lblU2";
            this.lblU2.Size = new System.Drawing.Size(38, 18);
            this.lblU2.TabIndex = 1;
            this.lblU2.Text = "0.0 V";
            // 
            // label75
            // 
            this.label75.AutoSize = true;
            this.label75.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label75.Location = new System.Drawing.Point(445, 216);
            this.label75.Name = "label75";
            this.label75.Size = new System.Drawing.Size(17, 18);
            this.label75.TabIndex = 1;
            this.label75.Text = "Q";
            // 
            // label82
            // 
            this.label82.AutoSize = true;
            this.label82.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label82.Location = new System.Drawing.Point(445, 149);
            this.label82.Name = "label82";
            this.label82.Size = new System.Drawing.Size(17, 18);
            this.label82.TabIndex = 1;
            this.label82.Text = "I-";
            // 
            // label69
            // 
            this.label69.AutoSize = true;
            this.label69.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label69.Location = new System.Drawing.Point(286, 151);
            this.label69.Name = "label69";
            this.label69.Size = new System.Drawing.Size(20, 18);
            this.label69.TabIndex = 1;
            this.label69.Text = "I2";
            // 
            // label81
            // 
            this.label81.AutoSize = true;
            this.label81.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label81.Location = new System.Drawing.Point(443, 88);
            this.label81.Name = "label81";
            this.label81.Size = new System.Drawing.Size(22, 18);
            this.label81.TabIndex = 1;
            this.label81.Text = "U-";
            // 
            // label63
            // 
            this.label63.AutoSize = true;
            this.label63.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label63.Location = new System.Drawing.Point(284, 88);
            this.label63.Name = "label63";
            this.label63.Size = new System.Drawing.Size(25, 18);
            this.label63.TabIndex = 1;
            this.label63.Text = "U2";
            // 
            // lblFreq
            // 
            this.lblFreq.AutoSize = true;
            this.lblFreq.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFreq.Location = new System.Drawing.Point(314, 201);
            this.lblFreq.Name = "lblFreq";
            this.lblFreq.Size = new System.Drawing.Size(46, 18);
            this.lblFreq.TabIndex = 1;
            this.lblFreq.Text = "0.0 Hz";
            // 
            // label64
            // 
            this.label64.AutoSize = true;
            this.label64.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label64.Location = new System.Drawing.Point(287, 201);
            this.label64.Name = "label64";
            this.label64.Size = new System.Drawing.Size(13, 18);
            this.label64.TabIndex = 1;
            this.label64.Text = "f";
            // 
            // lblP
            // 
            this.lblP.AutoSize = true;
            this.lblP.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblP.Location = new System.Drawing.Point(472, 201);
            this.lblP.Name = "lblP";
            this.lblP.Size = new System.Drawing.Size(43, 18);
            this.lblP.TabIndex = 1;
            this.lblP.Text = "0.0 W";
            // 
            // label73
            // 
            this.label73.AutoSize = true;
            this.label73.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label73.Location = new System.Drawing.Point(445, 201);
            this.label73.Name = "label73";
            this.label73.Size = new System.Drawing.Size(16, 18);
            this.label73.TabIndex = 1;
            this.label73.Text = "P";
            // 
            // lblIpos
            // 
            this.lblIpos.AutoSize = true;
            this.lblIpos.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIpos.Location = new System.Drawing.Point(474, 134);
            this.lblIpos.Name = "lblIpos";
            this.lblIpos.Size = new System.Drawing.Size(38, 18);
            this.lblIpos.TabIndex = 1;
            this.lblIpos.Text = "0.0 A";
            // 
            // lblI1
            // 
            this.lblI1.AutoSize = true;
            this.lblI1.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblI1.Location = new System.Drawing.Point(315, 136);
            this.lblI1.Name = "lblI1";
            this.lblI1.Size = new System.Drawing.Size(38, 18);
            this.lblI1.TabIndex = 1;
            this.lblI1.Text = "0.0 A";
            // 
            // label79
            // 
            this.label79.AutoSize = true;
            this.label79.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label79.Location = new System.Drawing.Point(445, 134);
            this.label79.Name = "label79";
            this.label79.Size = new System.Drawing.Size(20, 18);
            this.label79.TabIndex = 1;
            this.label79.Text = "I+";
            // 
            // label67
            // 
            this.label67.AutoSize = true;
            this.label67.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label67.Location = new System.Drawing.Point(286, 136);
            this.label67.Name = "label67";
            this.label67.Size = new System.Drawing.Size(20, 18);
            this.label67.TabIndex = 1;
            this.label67.Text = "I1";
            // 
            // lblUpos
            // 
            this.lblUpos.AutoSize = true;
            this.lblUpos.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUpos.Location = new System.Drawing.Point(474, 73);
            this.lblUpos.Name = "lblUpos";
            this.lblUpos.Size = new System.Drawing.Size(38, 18);
            this.lblUpos.TabIndex = 1;
            this.lblUpos.Text = "0.0 V";
            // 
            // label77
            // 
            this.label77.AutoSize = true;
            this.label77.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label77.Location = new System.Drawing.Point(443, 73);
            this.label77.Name = "label77";
            this.label77.Size = new System.Drawing.Size(25, 18);
            this.label77.TabIndex = 1;
            this.label77.Text = "U+";
            // 
            // lblSync
            // 
            this.lblSync.AutoSize = true;
            this.lblSync.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSync.Location = new System.Drawing.Point(324, 40);
            this.lblSync.Name = "lblSync";
            this.lblSync.Size = new System.Drawing.Size(31, 18);
            this.lblSync.TabIndex = 1;
            this.lblSync.Text = "N/A";
            // 
            // lblUtc
            // 
            this.lblUtc.AutoSize = true;
            this.lblUtc.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUtc.Location = new System.Drawing.Point(324, 25);
            this.lblUtc.Name = "lblUtc";
            this.lblUtc.Size = new System.Drawing.Size(31, 18);
            this.lblUtc.TabIndex = 1;
            this.lblUtc.Text = "N/A";
            // 
            // lblU1
            // 
            this.lblU1.AutoSize = true;
            this.lblU1.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblU1.Location = new System.Drawing.Point(315, 73);
            this.lblU1.Name = "lblU1";
            this.lblU1.Size = new System.Drawing.Size(38, 18);
            this.lblU1.TabIndex = 1;
            this.lblU1.Text = "0.0 V";
            // 
            // label66
            // 
            this.label66.AutoSize = true;
            this.label66.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label66.Location = new System.Drawing.Point(284, 40);
            this.label66.Name = "label66";
            this.label66.Size = new System.Drawing.Size(32, 18);
            this.label66.TabIndex = 1;
            this.label66.Text = "GPS";
            // 
            // label62
            // 
            this.label62.AutoSize = true;
            this.label62.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label62.Location = new System.Drawing.Point(284, 25);
            this.label62.Name = "label62";
            this.label62.Size = new System.Drawing.Size(33, 18);
            this.label62.TabIndex = 1;
            this.label62.Text = "UTC";
            // 
            // label61
            // 
            this.label61.AutoSize = true;
            this.label61.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label61.Location = new System.Drawing.Point(284, 73);
            this.label61.Name = "label61";
            this.label61.Size = new System.Drawing.Size(25, 18);
            this.label61.TabIndex = 1;
            this.label61.Text = "U1";
            // 
            // panelAvgCounts
            // 
            this.panelAvgCounts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panelAvgCounts.Controls.Add(this.label72);
            this.panelAvgCounts.Controls.Add(this.label93);
            this.panelAvgCounts.Controls.Add(this.label68);
            this.panelAvgCounts.Controls.Add(this.label87);
            this.panelAvgCounts.Controls.Add(this.lblINavg);
            this.panelAvgCounts.Controls.Add(this.label84);
            this.panelAvgCounts.Controls.Add(this.lblUNavg);
            this.panelAvgCounts.Controls.Add(this.label74);
            this.panelAvgCounts.Controls.Add(this.lblI3avg);
            this.panelAvgCounts.Controls.Add(this.label80);
            this.panelAvgCounts.Controls.Add(this.lblU3avg);
            this.panelAvgCounts.Controls.Add(this.label89);
            this.panelAvgCounts.Controls.Add(this.lblI2avg);
            this.panelAvgCounts.Controls.Add(this.label83);
            this.panelAvgCounts.Controls.Add(this.lblU2avg);
            this.panelAvgCounts.Controls.Add(this.lblU1avg);
            this.panelAvgCounts.Controls.Add(this.lblI1avg);
            this.panelAvgCounts.Location = new System.Drawing.Point(470, 430);
            this.panelAvgCounts.Name = "panelAvgCounts";
            this.panelAvgCounts.Size = new System.Drawing.Size(112, 214);
            this.panelAvgCounts.TabIndex = 53;
            // 
            // label72
            // 
            this.label72.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label72.AutoSize = true;
            this.label72.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label72.Location = new System.Drawing.Point(5, 7);
            this.label72.Name = "label72";
            this.label72.Size = new System.Drawing.Size(80, 18);
            this.label72.TabIndex = 2;
            this.label72.Text = "Avg. counts";
            // 
            // label93
            // 
            this.label93.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label93.AutoSize = true;
            this.label93.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label93.Location = new System.Drawing.Point(6, 123);
            this.label93.Name = "label93";
            this.label93.Size = new System.Drawing.Size(41, 18);
            this.label93.TabIndex = 1;
            this.label93.Text = "I1avg";
            // 
            // label68
            // 
            this.label68.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label68.AutoSize = true;
            this.label68.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label68.Location = new System.Drawing.Point(6, 38);
            this.label68.Name = "label68";
            this.label68.Size = new System.Drawing.Size(46, 18);
            this.label68.TabIndex = 1;
            this.label68.Text = "U1avg";
            // 
            // label87
            // 
            this.label87.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label87.AutoSize = true;
            this.label87.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label87.Location = new System.Drawing.Point(6, 141);
            this.label87.Name = "label87";
            this.label87.Size = new System.Drawing.Size(41, 18);
            this.label87.TabIndex = 1;
            this.label87.Text = "I2avg";
            // 
            // lblINavg
            // 
            this.lblINavg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblINavg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblINavg.Location = new System.Drawing.Point(52, 177);
            this.lblINavg.Name = "lblINavg";
            this.lblINavg.Size = new System.Drawing.Size(56, 18);
            this.lblINavg.TabIndex = 1;
            this.lblINavg.Text = "0.0";
            this.lblINavg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label84
            // 
            this.label84.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label84.AutoSize = true;
            this.label84.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label84.Location = new System.Drawing.Point(6, 177);
            this.label84.Name = "label84";
            this.label84.Size = new System.Drawing.Size(42, 18);
            this.label84.TabIndex = 1;
            this.label84.Text = "INavg";
            // 
            // lblUNavg
            // 
            this.lblUNavg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblUNavg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUNavg.Location = new System.Drawing.Point(52, 92);
            this.lblUNavg.Name = "lblUNavg";
            this.lblUNavg.Size = new System.Drawing.Size(56, 18);
            this.lblUNavg.TabIndex = 1;
            this.lblUNavg.Text = "0.0";
            this.lblUNavg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label74
            // 
            this.label74.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label74.AutoSize = true;
            this.label74.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label74.Location = new System.Drawing.Point(6, 56);
            this.label74.Name = "label74";
            this.label74.Size = new System.Drawing.Size(46, 18);
            this.label74.TabIndex = 1;
            this.label74.Text = "U2avg";
            // 
            // lblI3avg
            // 
            this.lblI3avg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblI3avg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblI3avg.Location = new System.Drawing.Point(52, 159);
            this.lblI3avg.Name = "lblI3avg";
            this.lblI3avg.Size = new System.Drawing.Size(56, 18);
            this.lblI3avg.TabIndex = 1;
            this.lblI3avg.Text = "0.0";
            this.lblI3avg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label80
            // 
            this.label80.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label80.AutoSize = true;
            this.label80.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label80.Location = new System.Drawing.Point(6, 159);
            this.label80.Name = "label80";
            this.label80.Size = new System.Drawing.Size(41, 18);
            this.label80.TabIndex = 1;
            this.label80.Text = "I3avg";
            // 
            // lblU3avg
            // 
            this.lblU3avg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblU3avg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblU3avg.Location = new System.Drawing.Point(52, 74);
            this.lblU3avg.Name = "lblU3avg";
            this.lblU3avg.Size = new System.Drawing.Size(56, 18);
            this.lblU3avg.TabIndex = 1;
            this.lblU3avg.Text = "0.0";
            this.lblU3avg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label89
            // 
            this.label89.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label89.AutoSize = true;
            this.label89.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label89.Location = new System.Drawing.Point(6, 92);
            this.label89.Name = "label89";
            this.label89.Size = new System.Drawing.Size(47, 18);
            this.label89.TabIndex = 1;
            this.label89.Text = "UNavg";
            // 
            // lblI2avg
            // 
            this.lblI2avg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblI2avg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblI2avg.Location = new System.Drawing.Point(52, 141);
            this.lblI2avg.Name = "lblI2avg";
            this.lblI2avg.Size = new System.Drawing.Size(56, 18);
            this.lblI2avg.TabIndex = 1;
            this.lblI2avg.Text = "0.0";
            this.lblI2avg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label83
            // 
            this.label83.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label83.AutoSize = true;
            this.label83.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label83.Location = new System.Drawing.Point(6, 74);
            this.label83.Name = "label83";
            this.label83.Size = new System.Drawing.Size(46, 18);
            this.label83.TabIndex = 1;
            this.label83.Text = "U3avg";
            // 
            // lblU2avg
            // 
            this.lblU2avg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblU2avg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblU2avg.Location = new System.Drawing.Point(52, 56);
            this.lblU2avg.Name = "lblU2avg";
            this.lblU2avg.Size = new System.Drawing.Size(56, 18);
            this.lblU2avg.TabIndex = 1;
            this.lblU2avg.Text = "0.0";
            this.lblU2avg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblU1avg
            // 
            this.lblU1avg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblU1avg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblU1avg.Location = new System.Drawing.Point(52, 38);
            this.lblU1avg.Name = "lblU1avg";
            this.lblU1avg.Size = new System.Drawing.Size(56, 18);
            this.lblU1avg.TabIndex = 1;
            this.lblU1avg.Text = "0.0";
            this.lblU1avg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblI1avg
            // 
            this.lblI1avg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblI1avg.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblI1avg.Location = new System.Drawing.Point(52, 123);
            this.lblI1avg.Name = "lblI1avg";
            this.lblI1avg.Size = new System.Drawing.Size(56, 18);
            this.lblI1avg.TabIndex = 1;
            this.lblI1avg.Text = "0.0";
            this.lblI1avg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tabLcdScreen
            // 
            this.tabLcdScreen.Controls.Add(this.oldKeyboardPanel);
            this.tabLcdScreen.Location = new System.Drawing.Point(4, 34);
            this.tabLcdScreen.Name = "tabLcdScreen";
            this.tabLcdScreen.Padding = new System.Windows.Forms.Padding(3);
            this.tabLcdScreen.Size = new System.Drawing.Size(591, 711);
            this.tabLcdScreen.TabIndex = 0;
            this.tabLcdScreen.Text = "Remote Access";
            this.tabLcdScreen.UseVisualStyleBackColor = true;
            // 
            // oldKeyboardPanel
            // 
            this.oldKeyboardPanel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.oldKeyboardPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.oldKeyboardPanel.Controls.Add(this.btnFoto);
            this.oldKeyboardPanel.Controls.Add(this.lblLastTimeRefreshed);
            this.oldKeyboardPanel.Controls.Add(this.label9);
            this.oldKeyboardPanel.Controls.Add(this.lcdScreen);
            this.oldKeyboardPanel.Controls.Add(this.btnLE);
            this.oldKeyboardPanel.Controls.Add(this.btnRI);
            this.oldKeyboardPanel.Controls.Add(this.btnDN);
            this.oldKeyboardPanel.Controls.Add(this.btnENT);
            this.oldKeyboardPanel.Controls.Add(this.btnUP);
            this.oldKeyboardPanel.Controls.Add(this.btnMENU);
            this.oldKeyboardPanel.Controls.Add(this.btnF1);
            this.oldKeyboardPanel.Controls.Add(this.btnF2);
            this.oldKeyboardPanel.Controls.Add(this.btnF3);
            this.oldKeyboardPanel.Controls.Add(this.btnF4);
            this.oldKeyboardPanel.Controls.Add(this.btnESC);
            this.oldKeyboardPanel.Controls.Add(this.btnOFF);
            this.oldKeyboardPanel.Controls.Add(this.btnF5);
            this.oldKeyboardPanel.Controls.Add(this.btnF6);
            this.oldKeyboardPanel.Controls.Add(this.btnF7);
            this.oldKeyboardPanel.Controls.Add(this.btnLight);
            this.oldKeyboardPanel.Location = new System.Drawing.Point(124, 87);
            this.oldKeyboardPanel.Name = "oldKeyboardPanel";
            this.oldKeyboardPanel.Size = new System.Drawing.Size(347, 526);
            this.oldKeyboardPanel.TabIndex = 40;
            // 
            // btnFoto
            // 
            this.btnFoto.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnFoto.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFoto.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnFoto.Image = global::Obtarel.Pmu.ManagementConsole.Properties.Resources.foto;
            this.btnFoto.Location = new System.Drawing.Point(262, 356);
            this.btnFoto.Name = "btnFoto";
            this.btnFoto.Size = new System.Drawing.Size(71, 58);
            this.btnFoto.TabIndex = 41;
            this.btnFoto.UseVisualStyleBackColor = true;
            this.btnFoto.Click += new System.EventHandler(this.btnFoto_Click);
            // 
            // lblLastTimeRefreshed
            // 
            this.lblLastTimeRefreshed.AutoSize = true;
            this.lblLastTimeRefreshed.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblLastTimeRefreshed.Location = new System.Drawing.Point(129, 9);
            this.lblLastTimeRefreshed.Name = "lblLastTimeRefreshed";
            this.lblLastTimeRefreshed.Size = new System.Drawing.Size(30, 18);
            this.lblLastTimeRefreshed.TabIndex = 57;
            this.lblLastTimeRefreshed.Text = "N/A";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(8, 9);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(110, 18);
            this.label9.TabIndex = 57;
            this.label9.Text = "Last refresh time: ";
            // 
            // lcdScreen
            // 
            this.lcdScreen.BackColor = System.Drawing.Color.White;
            this.lcdScreen.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lcdScreen.Dimmed = false;
            this.lcdScreen.Highlighted = false;
            this.lcdScreen.Location = new System.Drawing.Point(8, 36);
            this.lcdScreen.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.lcdScreen.Name = "lcdScreen";
            this.lcdScreen.Size = new System.Drawing.Size(326, 246);
            this.lcdScreen.TabIndex = 56;
            this.lcdScreen.Zoom = false;
            // 
            // btnLE
            // 
            this.btnLE.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnLE.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnLE.Location = new System.Drawing.Point(95, 381);
            this.btnLE.Name = "btnLE";
            this.btnLE.Size = new System.Drawing.Size(39, 46);
            this.btnLE.TabIndex = 51;
            this.btnLE.Text = "←";
            this.btnLE.UseVisualStyleBackColor = true;
            // 
            // btnRI
            // 
            this.btnRI.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRI.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnRI.Location = new System.Drawing.Point(209, 381);
            this.btnRI.Name = "btnRI";
            this.btnRI.Size = new System.Drawing.Size(39, 46);
            this.btnRI.TabIndex = 52;
            this.btnRI.Text = "→";
            this.btnRI.UseVisualStyleBackColor = true;
            // 
            // btnDN
            // 
            this.btnDN.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnDN.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnDN.Location = new System.Drawing.Point(154, 429);
            this.btnDN.Name = "btnDN";
            this.btnDN.Size = new System.Drawing.Size(39, 43);
            this.btnDN.TabIndex = 50;
            this.btnDN.Text = "↓";
            this.btnDN.UseVisualStyleBackColor = true;
            // 
            // btnENT
            // 
            this.btnENT.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnENT.Font = new System.Drawing.Font("Tahoma", 12F);
            this.btnENT.Location = new System.Drawing.Point(137, 381);
            this.btnENT.Name = "btnENT";
            this.btnENT.Size = new System.Drawing.Size(69, 46);
            this.btnENT.TabIndex = 55;
            this.btnENT.Text = "Ent";
            this.btnENT.UseVisualStyleBackColor = true;
            // 
            // btnUP
            // 
            this.btnUP.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnUP.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnUP.Location = new System.Drawing.Point(154, 335);
            this.btnUP.Name = "btnUP";
            this.btnUP.Size = new System.Drawing.Size(39, 43);
            this.btnUP.TabIndex = 54;
            this.btnUP.Text = "↑";
            this.btnUP.UseVisualStyleBackColor = true;
            // 
            // btnMENU
            // 
            this.btnMENU.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnMENU.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnMENU.Location = new System.Drawing.Point(9, 393);
            this.btnMENU.Name = "btnMENU";
            this.btnMENU.Size = new System.Drawing.Size(71, 33);
            this.btnMENU.TabIndex = 53;
            this.btnMENU.Text = "Menu";
            this.btnMENU.UseVisualStyleBackColor = true;
            // 
            // btnF1
            // 
            this.btnF1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF1.Location = new System.Drawing.Point(9, 296);
            this.btnF1.Name = "btnF1";
            this.btnF1.Size = new System.Drawing.Size(71, 33);
            this.btnF1.TabIndex = 42;
            this.btnF1.Text = "F1";
            this.btnF1.UseVisualStyleBackColor = true;
            // 
            // btnF2
            // 
            this.btnF2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF2.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF2.Location = new System.Drawing.Point(93, 296);
            this.btnF2.Name = "btnF2";
            this.btnF2.Size = new System.Drawing.Size(71, 33);
            this.btnF2.TabIndex = 43;
            this.btnF2.Text = "F2";
            this.btnF2.UseVisualStyleBackColor = true;
            // 
            // btnF3
            // 
            this.btnF3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF3.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF3.Location = new System.Drawing.Point(178, 296);
            this.btnF3.Name = "btnF3";
            this.btnF3.Size = new System.Drawing.Size(71, 33);
            this.btnF3.TabIndex = 41;
            this.btnF3.Text = "F3";
            this.btnF3.UseVisualStyleBackColor = true;
            // 
            // btnF4
            // 
            this.btnF4.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF4.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF4.Location = new System.Drawing.Point(262, 296);
            this.btnF4.Name = "btnF4";
            this.btnF4.Size = new System.Drawing.Size(71, 33);
            this.btnF4.TabIndex = 39;
            this.btnF4.Text = "F4";
            this.btnF4.UseVisualStyleBackColor = true;
            // 
            // btnESC
            // 
            this.btnESC.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnESC.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnESC.Location = new System.Drawing.Point(262, 420);
            this.btnESC.Name = "btnESC";
            this.btnESC.Size = new System.Drawing.Size(71, 51);
            this.btnESC.TabIndex = 40;
            this.btnESC.Text = "Esc";
            this.btnESC.UseVisualStyleBackColor = true;
            // 
            // btnOFF
            // 
            this.btnOFF.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnOFF.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnOFF.Location = new System.Drawing.Point(9, 436);
            this.btnOFF.Name = "btnOFF";
            this.btnOFF.Size = new System.Drawing.Size(71, 33);
            this.btnOFF.TabIndex = 48;
            this.btnOFF.Text = "On/Off";
            this.btnOFF.UseVisualStyleBackColor = true;
            // 
            // btnF5
            // 
            this.btnF5.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF5.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF5.ForeColor = System.Drawing.Color.SkyBlue;
            this.btnF5.Location = new System.Drawing.Point(9, 477);
            this.btnF5.Name = "btnF5";
            this.btnF5.Size = new System.Drawing.Size(71, 33);
            this.btnF5.TabIndex = 49;
            this.btnF5.Text = "F5";
            this.btnF5.UseVisualStyleBackColor = true;
            // 
            // btnF6
            // 
            this.btnF6.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF6.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF6.ForeColor = System.Drawing.Color.SkyBlue;
            this.btnF6.Location = new System.Drawing.Point(93, 477);
            this.btnF6.Name = "btnF6";
            this.btnF6.Size = new System.Drawing.Size(71, 33);
            this.btnF6.TabIndex = 47;
            this.btnF6.Text = "F6";
            this.btnF6.UseVisualStyleBackColor = true;
            // 
            // btnF7
            // 
            this.btnF7.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnF7.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnF7.ForeColor = System.Drawing.Color.SkyBlue;
            this.btnF7.Location = new System.Drawing.Point(178, 477);
            this.btnF7.Name = "btnF7";
            this.btnF7.Size = new System.Drawing.Size(71, 33);
            this.btnF7.TabIndex = 45;
            this.btnF7.Text = "F7";
            this.btnF7.UseVisualStyleBackColor = true;
            // 
            // btnLight
            // 
            this.btnLight.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnLight.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnLight.Location = new System.Drawing.Point(262, 477);
            this.btnLight.Name = "btnLight";
            this.btnLight.Size = new System.Drawing.Size(71, 33);
            this.btnLight.TabIndex = 46;
            this.btnLight.Text = "Light";
            this.btnLight.UseVisualStyleBackColor = true;
            // 
            // tabC37Cfg
            // 
            this.tabC37Cfg.AutoScroll = true;
            this.tabC37Cfg.Controls.Add(this.cfgC37Panel);
            this.tabC37Cfg.Location = new System.Drawing.Point(4, 34);
            this.tabC37Cfg.Name = "tabC37Cfg";
            this.tabC37Cfg.Padding = new System.Windows.Forms.Padding(3);
            this.tabC37Cfg.Size = new System.Drawing.Size(591, 711);
            this.tabC37Cfg.TabIndex = 1;
            this.tabC37Cfg.Text = "Ethernet/C37.118";
            this.tabC37Cfg.UseVisualStyleBackColor = true;
            // 
            // cfgC37Panel
            // 
            this.cfgC37Panel.AutoScroll = true;
            this.cfgC37Panel.Controls.Add(this.flowLayoutPanel1);
            this.cfgC37Panel.Controls.Add(this.grpEth);
            this.cfgC37Panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cfgC37Panel.Location = new System.Drawing.Point(3, 3);
            this.cfgC37Panel.Name = "cfgC37Panel";
            this.cfgC37Panel.Size = new System.Drawing.Size(585, 705);
            this.cfgC37Panel.TabIndex = 0;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.Controls.Add(this.grpLinkA);
            this.flowLayoutPanel1.Controls.Add(this.grpLinkB);
            this.flowLayoutPanel1.Controls.Add(this.grpLinkC);
            this.flowLayoutPanel1.Controls.Add(this.grpLinkD);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(7, 228);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(572, 469);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // grpLinkA
            // 
            this.grpLinkA.Controls.Add(this.linkAcfg);
            this.grpLinkA.Location = new System.Drawing.Point(3, 3);
            this.grpLinkA.Name = "grpLinkA";
            this.grpLinkA.Size = new System.Drawing.Size(334, 215);
            this.grpLinkA.TabIndex = 5;
            this.grpLinkA.TabStop = false;
            this.grpLinkA.Text = "C37.118 Link A";
            // 
            // linkAcfg
            // 
            this.linkAcfg.AdminMode = true;
            this.linkAcfg.BackColor = System.Drawing.Color.White;
            this.linkAcfg.Config = ((Obtarel.Pmu.Remoting.DTOs.C37118LinkConfig)(resources.GetObject("linkAcfg.Config")));
            this.linkAcfg.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkAcfg.Location = new System.Drawing.Point(11, 22);
            this.linkAcfg.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.linkAcfg.Name = "linkAcfg";
            this.linkAcfg.Size = new System.Drawing.Size(322, 182);
            this.linkAcfg.TabIndex = 0;
            // 
            // grpLinkB
            // 
            this.grpLinkB.Controls.Add(this.linkBcfg);
            this.grpLinkB.Location = new System.Drawing.Point(3, 224);
            this.grpLinkB.Name = "grpLinkB";
            this.grpLinkB.Size = new System.Drawing.Size(334, 215);
            this.grpLinkB.TabIndex = 3;
            this.grpLinkB.TabStop = false;
            this.grpLinkB.Text = "C37.118 Link B";
            // 
            // linkBcfg
            // 
            this.linkBcfg.AdminMode = true;
            this.linkBcfg.BackColor = System.Drawing.Color.White;
            this.linkBcfg.Config = ((Obtarel.Pmu.Remoting.DTOs.C37118LinkConfig)(resources.GetObject("linkBcfg.Config")));
            this.linkBcfg.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkBcfg.Location = new System.Drawing.Point(11, 22);
            this.linkBcfg.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.linkBcfg.Name = "linkBcfg";
            this.linkBcfg.Size = new System.Drawing.Size(322, 182);
            this.linkBcfg.TabIndex = 0;
            // 
            // grpLinkC
            // 
            this.grpLinkC.Controls.Add(this.linkCcfg);
            this.grpLinkC.Location = new System.Drawing.Point(3, 445);
            this.grpLinkC.Name = "grpLinkC";
            this.grpLinkC.Size = new System.Drawing.Size(334, 215);
            this.grpLinkC.TabIndex = 4;
            this.grpLinkC.TabStop = false;
            this.grpLinkC.Text = "C37.118 Link C";
            // 
            // linkCcfg
            // 
            this.linkCcfg.AdminMode = true;
            this.linkCcfg.BackColor = System.Drawing.Color.White;
            this.linkCcfg.Config = ((Obtarel.Pmu.Remoting.DTOs.C37118LinkConfig)(resources.GetObject("linkCcfg.Config")));
            this.linkCcfg.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkCcfg.Location = new System.Drawing.Point(11, 22);
            this.linkCcfg.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.linkCcfg.Name = "linkCcfg";
            this.linkCcfg.Size = new System.Drawing.Size(319, 182);
            this.linkCcfg.TabIndex = 0;
            // 
            // grpLinkD
            // 
            this.grpLinkD.Controls.Add(this.linkDcfg);
            this.grpLinkD.Location = new System.Drawing.Point(3, 666);
            this.grpLinkD.Name = "grpLinkD";
            this.grpLinkD.Size = new System.Drawing.Size(334, 212);
            this.grpLinkD.TabIndex = 2;
            this.grpLinkD.TabStop = false;
            this.grpLinkD.Text = "C37.118 Link D";
            // 
            // linkDcfg
            // 
            this.linkDcfg.AdminMode = true;
            this.linkDcfg.BackColor = System.Drawing.Color.White;
            this.linkDcfg.Config = ((Obtarel.Pmu.Remoting.DTOs.C37118LinkConfig)(resources.GetObject("linkDcfg.Config")));
            this.linkDcfg.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkDcfg.Location = new System.Drawing.Point(11, 22);
            this.linkDcfg.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.linkDcfg.Name = "linkDcfg";
            this.linkDcfg.Size = new System.Drawing.Size(315, 182);
            this.linkDcfg.TabIndex = 0;
            // 
            // grpEth
            // 
            this.grpEth.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpEth.Controls.Add(this.tbMac);
            this.grpEth.Controls.Add(this.label39);
            this.grpEth.Controls.Add(this.cbEthMedium);
            this.grpEth.Controls.Add(this.cbDHCP);
            this.grpEth.Controls.Add(this.label12);
            this.grpEth.Controls.Add(this.tbDeviceIP);
            this.grpEth.Controls.Add(this.tbDeviceSubnet);
            this.grpEth.Controls.Add(this.tbDeviceGateway);
            this.grpEth.Controls.Add(this.label21);
            this.grpEth.Controls.Add(this.label14);
            this.grpEth.Controls.Add(this.label20);
            this.grpEth.Controls.Add(this.label15);
            this.grpEth.Location = new System.Drawing.Point(7, 7);
            this.grpEth.Name = "grpEth";
            this.grpEth.Size = new System.Drawing.Size(571, 216);
            this.grpEth.TabIndex = 0;
            this.grpEth.TabStop = false;
            this.grpEth.Text = "C37.118 Ethernet/IP";
            // 
            // tbMac
            // 
            this.tbMac.AllowPromptAsInput = false;
            this.tbMac.HidePromptOnLeave = true;
            this.tbMac.Location = new System.Drawing.Point(141, 178);
            this.tbMac.Mask = "AA:AA:AA:AA:AA:AA";
            this.tbMac.Name = "tbMac";
            this.tbMac.Size = new System.Drawing.Size(212, 21);
            this.tbMac.TabIndex = 4;
            this.tbMac.TextMaskFormat = System.Windows.Forms.MaskFormat.ExcludePromptAndLiterals;
            this.tooltip.SetToolTip(this.tbMac, "Ethernet MAC address. This value is automatically generated using the device seri" +
        "al number. It should not be changed unless there is a conflict with an existing " +
        "device on the network.");
            // 
            // label39
            // 
            this.label39.AutoSize = true;
            this.label39.Location = new System.Drawing.Point(13, 181);
            this.label39.Name = "label39";
            this.label39.Size = new System.Drawing.Size(82, 18);
            this.label39.TabIndex = 0;
            this.label39.Text = "MAC address:";
            // 
            // cbEthMedium
            // 
            this.cbEthMedium.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbEthMedium.FormattingEnabled = true;
            this.cbEthMedium.Location = new System.Drawing.Point(141, 27);
            this.cbEthMedium.Name = "cbEthMedium";
            this.cbEthMedium.Size = new System.Drawing.Size(212, 26);
            this.cbEthMedium.TabIndex = 0;
            // 
            // cbDHCP
            // 
            this.cbDHCP.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDHCP.FormattingEnabled = true;
            this.cbDHCP.Location = new System.Drawing.Point(141, 59);
            this.cbDHCP.Name = "cbDHCP";
            this.cbDHCP.Size = new System.Drawing.Size(212, 26);
            this.cbDHCP.TabIndex = 0;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(13, 123);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(81, 18);
            this.label12.TabIndex = 0;
            this.label12.Text = "Subnet mask:";
            // 
            // tbDeviceIP
            // 
            this.tbDeviceIP.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbDeviceIP.Location = new System.Drawing.Point(141, 91);
            this.tbDeviceIP.Name = "tbDeviceIP";
            this.tbDeviceIP.Size = new System.Drawing.Size(212, 21);
            this.tbDeviceIP.TabIndex = 1;
            this.tooltip.SetToolTip(this.tbDeviceIP, "IP address for incoming C37.118 links. PDC and other C37.118 clients must use th" +
        "is IP address to connect to this PMU.");
            // 
            // tbDeviceSubnet
            // 
            this.tbDeviceSubnet.AutoCompleteCustomSource.AddRange(new string[] {
            "255.255.255.0",
            "255.255.0.0",
            "255.0.0.0"});
            this.tbDeviceSubnet.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbDeviceSubnet.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.tbDeviceSubnet.Location = new System.Drawing.Point(141, 120);
            this.tbDeviceSubnet.Name = "tbDeviceSubnet";
            this.tbDeviceSubnet.Size = new System.Drawing.Size(212, 21);
            this.tbDeviceSubnet.TabIndex = 2;
            this.tooltip.SetToolTip(this.tbDeviceSubnet, "IP subnet mask for incoming C37.118 links.");
            // 
            // tbDeviceGateway
            // 
            this.tbDeviceGateway.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbDeviceGateway.Location = new System.Drawing.Point(141, 149);
            this.tbDeviceGateway.Name = "tbDeviceGateway";
            this.tbDeviceGateway.Size = new System.Drawing.Size(212, 21);
            this.tbDeviceGateway.TabIndex = 3;
            this.tooltip.SetToolTip(this.tbDeviceGateway, "IP address of the gateway on this subnet.");
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(13, 30);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(55, 18);
            this.label21.TabIndex = 0;
            this.label21.Text = "Medium:";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(13, 152);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(59, 18);
            this.label14.TabIndex = 0;
            this.label14.Text = "Gateway:";
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(13, 62);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(60, 18);
            this.label20.TabIndex = 0;
            this.label20.Text = "IP config:";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(13, 94);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(68, 18);
            this.label15.TabIndex = 0;
            this.label15.Text = "IP address:";
            // 
            // tabAlvedexCfg
            // 
            this.tabAlvedexCfg.Controls.Add(this.cfgAlvedexPanel);
            this.tabAlvedexCfg.Location = new System.Drawing.Point(4, 34);
            this.tabAlvedexCfg.Name = "tabAlvedexCfg";
            this.tabAlvedexCfg.Size = new System.Drawing.Size(591, 711);
            this.tabAlvedexCfg.TabIndex = 2;
            this.tabAlvedexCfg.Text = "Mobile/Alvedex";
            this.tabAlvedexCfg.UseVisualStyleBackColor = true;
            // 
            // cfgAlvedexPanel
            // 
            this.cfgAlvedexPanel.Controls.Add(this.grpSerial);
            this.cfgAlvedexPanel.Controls.Add(this.grpWam);
            this.cfgAlvedexPanel.Controls.Add(this.grpGprs);
            this.cfgAlvedexPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cfgAlvedexPanel.Location = new System.Drawing.Point(0, 0);
            this.cfgAlvedexPanel.Name = "cfgAlvedexPanel";
            this.cfgAlvedexPanel.Size = new System.Drawing.Size(591, 711);
            this.cfgAlvedexPanel.TabIndex = 0;
            // 
            // grpSerial
            // 
            this.grpSerial.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpSerial.Controls.Add(this.tbSerialNo);
            this.grpSerial.Controls.Add(this.label50);
            this.grpSerial.Location = new System.Drawing.Point(12, 405);
            this.grpSerial.Name = "grpSerial";
            this.grpSerial.Size = new System.Drawing.Size(565, 67);
            this.grpSerial.TabIndex = 4;
            this.grpSerial.TabStop = false;
            this.grpSerial.Text = "Device information";
            // 
            // tbSerialNo
            // 
            this.tbSerialNo.AllowPromptAsInput = false;
            this.tbSerialNo.HidePromptOnLeave = true;
            this.tbSerialNo.Location = new System.Drawing.Point(150, 27);
            this.tbSerialNo.Mask = "00000000";
            this.tbSerialNo.Name = "tbSerialNo";
            this.tbSerialNo.Size = new System.Drawing.Size(196, 21);
            this.tbSerialNo.TabIndex = 1;
            this.tooltip.SetToolTip(this.tbSerialNo, "Device serial number. This value cannot be modified.");
            // 
            // label50
            // 
            this.label50.AutoSize = true;
            this.label50.Location = new System.Drawing.Point(13, 30);
            this.label50.Name = "label50";
            this.label50.Size = new System.Drawing.Size(88, 18);
            this.label50.TabIndex = 0;
            this.label50.Text = "Serial number:";
            // 
            // grpWam
            // 
            this.grpWam.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpWam.Controls.Add(this.tbWamPmuId);
            this.grpWam.Controls.Add(this.tbWamEthPort);
            this.grpWam.Controls.Add(this.label25);
            this.grpWam.Controls.Add(this.tbWamGprsPort);
            this.grpWam.Controls.Add(this.label13);
            this.grpWam.Controls.Add(this.tbWamPdcIp);
            this.grpWam.Controls.Add(this.label22);
            this.grpWam.Controls.Add(this.label23);
            this.grpWam.Location = new System.Drawing.Point(12, 240);
            this.grpWam.Name = "grpWam";
            this.grpWam.Size = new System.Drawing.Size(565, 149);
            this.grpWam.TabIndex = 4;
            this.grpWam.TabStop = false;
            this.grpWam.Text = "ALVEDEX Link: Connection settings";
            // 
            // tbWamPmuId
            // 
            this.tbWamPmuId.Location = new System.Drawing.Point(150, 29);
            this.tbWamPmuId.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.tbWamPmuId.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.tbWamPmuId.Name = "tbWamPmuId";
            this.tbWamPmuId.Size = new System.Drawing.Size(196, 21);
            this.tbWamPmuId.TabIndex = 0;
            this.tbWamPmuId.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tooltip.SetToolTip(this.tbWamPmuId, "ALVEDEX Link PMU ID. Do not configure this value manually.");
            this.tbWamPmuId.Value = new decimal(new int[] {
            200,
            0,
            0,
            0});
            // 
            // tbWamEthPort
            // 
            this.tbWamEthPort.Location = new System.Drawing.Point(223, 116);
            this.tbWamEthPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.tbWamEthPort.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.tbWamEthPort.Name = "tbWamEthPort";
            this.tbWamEthPort.Size = new System.Drawing.Size(123, 21);
            this.tbWamEthPort.TabIndex = 2;
            this.tbWamEthPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tooltip.SetToolTip(this.tbWamEthPort, "Alvedex over Ethernet port. This is the incoming TCP/IP port at which the device" +
        " listens for incoming connections from the server, when Link Type is set to Ethe" +
        "rnet.");
            this.tbWamEthPort.Value = new decimal(new int[] {
            5555,
            0,
            0,
            0});
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(13, 119);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(173, 18);
            this.label25.TabIndex = 0;
            this.label25.Text = "ALVEDEX over Ethernet port:";
            // 
            // tbWamGprsPort
            // 
            this.tbWamGprsPort.Location = new System.Drawing.Point(223, 86);
            this.tbWamGprsPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.tbWamGprsPort.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.tbWamGprsPort.Name = "tbWamGprsPort";
            this.tbWamGprsPort.Size = new System.Drawing.Size(123, 21);
            this.tbWamGprsPort.TabIndex = 2;
            this.tbWamGprsPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tooltip.SetToolTip(this.tbWamGprsPort, "ALVEDEX Server (GPRS link) target port number. Default value is 5000. This is t" +
        "he port at which the ALVEDEX Host listens for incoming connections from the PMU." +
        "");
            this.tbWamGprsPort.Value = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(13, 89);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(152, 18);
            this.label13.TabIndex = 0;
            this.label13.Text = "ALVEDEX over GPRS port:";
            // 
            // tbWamPdcIp
            // 
            this.tbWamPdcIp.AutoCompleteCustomSource.AddRange(new string[] {
            "pdc.pmu.example"});
            this.tbWamPdcIp.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbWamPdcIp.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.tbWamPdcIp.Location = new System.Drawing.Point(150, 57);
            this.tbWamPdcIp.Name = "tbWamPdcIp";
            this.tbWamPdcIp.Size = new System.Drawing.Size(196, 21);
            this.tbWamPdcIp.TabIndex = 1;
            this.tooltip.SetToolTip(this.tbWamPdcIp, "ALVEDEX Server (GPRS link) IP address or host name. Default value is pdc.pmu.exam" +
        "ple.");
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(13, 31);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(51, 18);
            this.label22.TabIndex = 0;
            this.label22.Text = "PMU ID:";
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(13, 60);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(93, 18);
            this.label23.TabIndex = 0;
            this.label23.Text = "ALVEDEX Host:";
            // 
            // grpGprs
            // 
            this.grpGprs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpGprs.Controls.Add(this.cbWamLinkType);
            this.grpGprs.Controls.Add(this.label24);
            this.grpGprs.Controls.Add(this.cbMobileTechType);
            this.grpGprs.Controls.Add(this.label70);
            this.grpGprs.Controls.Add(this.tbPin);
            this.grpGprs.Controls.Add(this.label6);
            this.grpGprs.Controls.Add(this.tbPassword);
            this.grpGprs.Controls.Add(this.label10);
            this.grpGprs.Controls.Add(this.tbUsername);
            this.grpGprs.Controls.Add(this.label8);
            this.grpGprs.Controls.Add(this.tbApn);
            this.grpGprs.Controls.Add(this.label5);
            this.grpGprs.Location = new System.Drawing.Point(12, 13);
            this.grpGprs.Name = "grpGprs";
            this.grpGprs.Size = new System.Drawing.Size(565, 214);
            this.grpGprs.TabIndex = 3;
            this.grpGprs.TabStop = false;
            this.grpGprs.Text = "ALVEDEX Link: MOBILE network settings (2G/3G/4G)";
            // 
            // cbWamLinkType
            // 
            this.cbWamLinkType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbWamLinkType.FormattingEnabled = true;
            this.cbWamLinkType.Location = new System.Drawing.Point(148, 27);
            this.cbWamLinkType.Name = "cbWamLinkType";
            this.cbWamLinkType.Size = new System.Drawing.Size(196, 26);
            this.cbWamLinkType.TabIndex = 3;
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(11, 30);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(63, 18);
            this.label24.TabIndex = 4;
            this.label24.Text = "Link type:";
            // 
            // cbMobileTechType
            // 
            this.cbMobileTechType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbMobileTechType.FormattingEnabled = true;
            this.cbMobileTechType.Location = new System.Drawing.Point(148, 59);
            this.cbMobileTechType.Name = "cbMobileTechType";
            this.cbMobileTechType.Size = new System.Drawing.Size(196, 26);
            this.cbMobileTechType.TabIndex = 3;
            // 
            // label70
            // 
            this.label70.AutoSize = true;
            this.label70.Location = new System.Drawing.Point(13, 62);
            this.label70.Name = "label70";
            this.label70.Size = new System.Drawing.Size(99, 18);
            this.label70.TabIndex = 4;
            this.label70.Text = "Preferred mode:";
            // 
            // tbPin
            // 
            this.tbPin.AllowPromptAsInput = false;
            this.tbPin.HidePromptOnLeave = true;
            this.tbPin.Location = new System.Drawing.Point(148, 121);
            this.tbPin.Mask = "0000";
            this.tbPin.Name = "tbPin";
            this.tbPin.Size = new System.Drawing.Size(196, 21);
            this.tbPin.TabIndex = 1;
            this.tooltip.SetToolTip(this.tbPin, resources.GetString("tbPin.ToolTip"));
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(14, 124);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(30, 18);
            this.label6.TabIndex = 0;
            this.label6.Text = "PIN:";
            // 
            // tbPassword
            // 
            this.tbPassword.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbPassword.Location = new System.Drawing.Point(148, 179);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.Size = new System.Drawing.Size(196, 21);
            this.tbPassword.TabIndex = 3;
            this.tooltip.SetToolTip(this.tbPassword, "Password for connecting to the provider network. Can be blank.");
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(14, 182);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(62, 18);
            this.label10.TabIndex = 0;
            this.label10.Text = "Password:";
            // 
            // tbUsername
            // 
            this.tbUsername.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbUsername.Location = new System.Drawing.Point(148, 150);
            this.tbUsername.Name = "tbUsername";
            this.tbUsername.Size = new System.Drawing.Size(196, 21);
            this.tbUsername.TabIndex = 2;
            this.tooltip.SetToolTip(this.tbUsername, "Username for connecting to the provider network. Can be blank.");
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(14, 153);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(66, 18);
            this.label8.TabIndex = 0;
            this.label8.Text = "Username:";
            // 
            // tbApn
            // 
            this.tbApn.AutoCompleteCustomSource.AddRange(new string[] {
            "data.vip.hr",
            "web.htgprs"});
            this.tbApn.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.tbApn.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.tbApn.Location = new System.Drawing.Point(148, 92);
            this.tbApn.Name = "tbApn";
            this.tbApn.Size = new System.Drawing.Size(196, 21);
            this.tbApn.TabIndex = 0;
            this.tooltip.SetToolTip(this.tbApn, "APN (Access Point Name) for the mobile (GPRS) link to ALVEDEX");
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(14, 95);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(34, 18);
            this.label5.TabIndex = 0;
            this.label5.Text = "APN:";
            // 
            // tabMeasSetup
            // 
            this.tabMeasSetup.Controls.Add(this.cfgMeasSetupPanel);
            this.tabMeasSetup.Location = new System.Drawing.Point(4, 34);
            this.tabMeasSetup.Name = "tabMeasSetup";
            this.tabMeasSetup.Size = new System.Drawing.Size(591, 711);
            this.tabMeasSetup.TabIndex = 3;
            this.tabMeasSetup.Text = "Measurement Setup";
            this.tabMeasSetup.UseVisualStyleBackColor = true;
            // 
            // cfgMeasSetupPanel
            // 
            this.cfgMeasSetupPanel.Controls.Add(this.grpMeasSetupFreq);
            this.cfgMeasSetupPanel.Controls.Add(this.grpMeasSetupCurrent);
            this.cfgMeasSetupPanel.Controls.Add(this.grpMeasSetupVoltage);
            this.cfgMeasSetupPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cfgMeasSetupPanel.Location = new System.Drawing.Point(0, 0);
            this.cfgMeasSetupPanel.Name = "cfgMeasSetupPanel";
            this.cfgMeasSetupPanel.Size = new System.Drawing.Size(591, 711);
            this.cfgMeasSetupPanel.TabIndex = 0;
            // 
            // grpMeasSetupFreq
            // 
            this.grpMeasSetupFreq.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpMeasSetupFreq.Controls.Add(this.cbFreqGrid);
            this.grpMeasSetupFreq.Controls.Add(this.label46);
            this.grpMeasSetupFreq.Controls.Add(this.cbFreqCalcAlgorithm);
            this.grpMeasSetupFreq.Controls.Add(this.label44);
            this.grpMeasSetupFreq.Controls.Add(this.cbFreqSyncChannel);
            this.grpMeasSetupFreq.Controls.Add(this.label43);
            this.grpMeasSetupFreq.Location = new System.Drawing.Point(12, 345);
            this.grpMeasSetupFreq.Name = "grpMeasSetupFreq";
            this.grpMeasSetupFreq.Size = new System.Drawing.Size(564, 130);
            this.grpMeasSetupFreq.TabIndex = 7;
            this.grpMeasSetupFreq.TabStop = false;
            this.grpMeasSetupFreq.Text = "Measurement Setup: Frequency";
            // 
            // cbFreqGrid
            // 
            this.cbFreqGrid.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFreqGrid.FormattingEnabled = true;
            this.cbFreqGrid.Location = new System.Drawing.Point(148, 25);
            this.cbFreqGrid.Name = "cbFreqGrid";
            this.cbFreqGrid.Size = new System.Drawing.Size(203, 26);
            this.cbFreqGrid.TabIndex = 0;
            // 
            // label46
            // 
            this.label46.AutoSize = true;
            this.label46.Location = new System.Drawing.Point(13, 29);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(96, 18);
            this.label46.TabIndex = 0;
            this.label46.Text = "Grid frequency:";
            // 
            // cbFreqCalcAlgorithm
            // 
            this.cbFreqCalcAlgorithm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFreqCalcAlgorithm.FormattingEnabled = true;
            this.cbFreqCalcAlgorithm.Location = new System.Drawing.Point(148, 89);
            this.cbFreqCalcAlgorithm.Name = "cbFreqCalcAlgorithm";
            this.cbFreqCalcAlgorithm.Size = new System.Drawing.Size(203, 26);
            this.cbFreqCalcAlgorithm.TabIndex = 2;
            // 
            // label44
            // 
            this.label44.AutoSize = true;
            this.label44.Location = new System.Drawing.Point(13, 93);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(72, 18);
            this.label44.TabIndex = 0;
            this.label44.Text = "Freq. calc.:";
            // 
            // cbFreqSyncChannel
            // 
            this.cbFreqSyncChannel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFreqSyncChannel.FormattingEnabled = true;
            this.cbFreqSyncChannel.Location = new System.Drawing.Point(148, 57);
            this.cbFreqSyncChannel.Name = "cbFreqSyncChannel";
            this.cbFreqSyncChannel.Size = new System.Drawing.Size(203, 26);
            this.cbFreqSyncChannel.TabIndex = 1;
            // 
            // label43
            // 
            this.label43.AutoSize = true;
            this.label43.Location = new System.Drawing.Point(13, 61);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(74, 18);
            this.label43.TabIndex = 0;
            this.label43.Text = "Freq. sync.:";
            // 
            // grpMeasSetupCurrent
            // 
            this.grpMeasSetupCurrent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpMeasSetupCurrent.Controls.Add(this.cbSplitCore);
            this.grpMeasSetupCurrent.Controls.Add(this.tbCTprimary);
            this.grpMeasSetupCurrent.Controls.Add(this.cbCTsecondary);
            this.grpMeasSetupCurrent.Controls.Add(this.cbCTunits);
            this.grpMeasSetupCurrent.Controls.Add(this.cbIRange);
            this.grpMeasSetupCurrent.Controls.Add(this.label35);
            this.grpMeasSetupCurrent.Controls.Add(this.label47);
            this.grpMeasSetupCurrent.Controls.Add(this.label49);
            this.grpMeasSetupCurrent.Location = new System.Drawing.Point(12, 210);
            this.grpMeasSetupCurrent.Name = "grpMeasSetupCurrent";
            this.grpMeasSetupCurrent.Size = new System.Drawing.Size(564, 119);
            this.grpMeasSetupCurrent.TabIndex = 6;
            this.grpMeasSetupCurrent.TabStop = false;
            this.grpMeasSetupCurrent.Text = "Measurement Setup: Current inputs";
            // 
            // cbSplitCore
            // 
            this.cbSplitCore.AutoSize = true;
            this.cbSplitCore.Location = new System.Drawing.Point(16, 55);
            this.cbSplitCore.Name = "cbSplitCore";
            this.cbSplitCore.Size = new System.Drawing.Size(122, 22);
            this.cbSplitCore.TabIndex = 1;
            this.cbSplitCore.Text = "Split-core clamps";
            this.cbSplitCore.UseVisualStyleBackColor = true;
            // 
            // tbCTprimary
            // 
            this.tbCTprimary.Location = new System.Drawing.Point(122, 83);
            this.tbCTprimary.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
            this.tbCTprimary.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.tbCTprimary.Name = "tbCTprimary";
            this.tbCTprimary.Size = new System.Drawing.Size(76, 21);
            this.tbCTprimary.TabIndex = 2;
            this.tbCTprimary.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbCTprimary.Value = new decimal(new int[] {
            9999,
            0,
            0,
            0});
            // 
            // cbCTsecondary
            // 
            this.cbCTsecondary.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCTsecondary.FormattingEnabled = true;
            this.cbCTsecondary.Location = new System.Drawing.Point(295, 79);
            this.cbCTsecondary.Name = "cbCTsecondary";
            this.cbCTsecondary.Size = new System.Drawing.Size(56, 26);
            this.cbCTsecondary.TabIndex = 4;
            // 
            // cbCTunits
            // 
            this.cbCTunits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCTunits.FormattingEnabled = true;
            this.cbCTunits.Location = new System.Drawing.Point(206, 80);
            this.cbCTunits.Name = "cbCTunits";
            this.cbCTunits.Size = new System.Drawing.Size(59, 26);
            this.cbCTunits.TabIndex = 3;
            // 
            // cbIRange
            // 
            this.cbIRange.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbIRange.FormattingEnabled = true;
            this.cbIRange.Location = new System.Drawing.Point(149, 25);
            this.cbIRange.Name = "cbIRange";
            this.cbIRange.Size = new System.Drawing.Size(202, 26);
            this.cbIRange.TabIndex = 0;
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Location = new System.Drawing.Point(13, 84);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(56, 18);
            this.label35.TabIndex = 0;
            this.label35.Text = "CT ratio:";
            // 
            // label47
            // 
            this.label47.Location = new System.Drawing.Point(272, 85);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(16, 18);
            this.label47.TabIndex = 0;
            this.label47.Text = "/";
            this.label47.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label49
            // 
            this.label49.AutoSize = true;
            this.label49.Location = new System.Drawing.Point(13, 29);
            this.label49.Name = "label49";
            this.label49.Size = new System.Drawing.Size(76, 18);
            this.label49.TabIndex = 0;
            this.label49.Text = "Input range:";
            // 
            // grpMeasSetupVoltage
            // 
            this.grpMeasSetupVoltage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpMeasSetupVoltage.Controls.Add(this.cbUwiring);
            this.grpMeasSetupVoltage.Controls.Add(this.label45);
            this.grpMeasSetupVoltage.Controls.Add(this.cbVTenabled);
            this.grpMeasSetupVoltage.Controls.Add(this.tbUnominal);
            this.grpMeasSetupVoltage.Controls.Add(this.tbVTprimary);
            this.grpMeasSetupVoltage.Controls.Add(this.tbVTsecondary);
            this.grpMeasSetupVoltage.Controls.Add(this.cbVTunits);
            this.grpMeasSetupVoltage.Controls.Add(this.cbUrange);
            this.grpMeasSetupVoltage.Controls.Add(this.label34);
            this.grpMeasSetupVoltage.Controls.Add(this.lblRangeType);
            this.grpMeasSetupVoltage.Controls.Add(this.label41);
            this.grpMeasSetupVoltage.Controls.Add(this.label33);
            this.grpMeasSetupVoltage.Controls.Add(this.lblVTunit);
            this.grpMeasSetupVoltage.Controls.Add(this.label38);
            this.grpMeasSetupVoltage.Controls.Add(this.label40);
            this.grpMeasSetupVoltage.Controls.Add(this.lblVinputRange);
            this.grpMeasSetupVoltage.Controls.Add(this.label37);
            this.grpMeasSetupVoltage.Location = new System.Drawing.Point(12, 13);
            this.grpMeasSetupVoltage.Name = "grpMeasSetupVoltage";
            this.grpMeasSetupVoltage.Size = new System.Drawing.Size(564, 192);
            this.grpMeasSetupVoltage.TabIndex = 0;
            this.grpMeasSetupVoltage.TabStop = false;
            this.grpMeasSetupVoltage.Text = "Measurement Setup: Voltage inputs";
            // 
            // cbUwiring
            // 
            this.cbUwiring.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbUwiring.FormattingEnabled = true;
            this.cbUwiring.Items.AddRange(new object[] {
            "3W (L12, L23, L31)",
            "4W (L1, L2, L3, N)"});
            this.cbUwiring.Location = new System.Drawing.Point(202, 27);
            this.cbUwiring.Name = "cbUwiring";
            this.cbUwiring.Size = new System.Drawing.Size(146, 26);
            this.cbUwiring.TabIndex = 0;
            // 
            // label45
            // 
            this.label45.AutoSize = true;
            this.label45.Location = new System.Drawing.Point(13, 31);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(84, 18);
            this.label45.TabIndex = 9;
            this.label45.Text = "Wiring Config:";
            // 
            // cbVTenabled
            // 
            this.cbVTenabled.AutoSize = true;
            this.cbVTenabled.Location = new System.Drawing.Point(16, 124);
            this.cbVTenabled.Name = "cbVTenabled";
            this.cbVTenabled.Size = new System.Drawing.Size(89, 22);
            this.cbVTenabled.TabIndex = 3;
            this.cbVTenabled.Text = "VT enabled";
            this.cbVTenabled.UseVisualStyleBackColor = true;
            // 
            // tbUnominal
            // 
            this.tbUnominal.DecimalPlaces = 1;
            this.tbUnominal.Location = new System.Drawing.Point(202, 94);
            this.tbUnominal.Maximum = new decimal(new int[] {
            99999,
            0,
            0,
            65536});
            this.tbUnominal.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.tbUnominal.Name = "tbUnominal";
            this.tbUnominal.Size = new System.Drawing.Size(108, 21);
            this.tbUnominal.TabIndex = 2;
            this.tbUnominal.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbUnominal.Value = new decimal(new int[] {
            99999,
            0,
            0,
            65536});
            // 
            // tbVTprimary
            // 
            this.tbVTprimary.DecimalPlaces = 1;
            this.tbVTprimary.Location = new System.Drawing.Point(108, 152);
            this.tbVTprimary.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            65536});
            this.tbVTprimary.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.tbVTprimary.Name = "tbVTprimary";
            this.tbVTprimary.Size = new System.Drawing.Size(68, 21);
            this.tbVTprimary.TabIndex = 4;
            this.tbVTprimary.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbVTprimary.Value = new decimal(new int[] {
            9999,
            0,
            0,
            65536});
            // 
            // tbVTsecondary
            // 
            this.tbVTsecondary.DecimalPlaces = 1;
            this.tbVTsecondary.Location = new System.Drawing.Point(264, 153);
            this.tbVTsecondary.Maximum = new decimal(new int[] {
            150,
            0,
            0,
            0});
            this.tbVTsecondary.Minimum = new decimal(new int[] {
            40,
            0,
            0,
            0});
            this.tbVTsecondary.Name = "tbVTsecondary";
            this.tbVTsecondary.Size = new System.Drawing.Size(71, 21);
            this.tbVTsecondary.TabIndex = 6;
            this.tbVTsecondary.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbVTsecondary.Value = new decimal(new int[] {
            150,
            0,
            0,
            0});
            // 
            // cbVTunits
            // 
            this.cbVTunits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbVTunits.FormattingEnabled = true;
            this.cbVTunits.Location = new System.Drawing.Point(183, 149);
            this.cbVTunits.Name = "cbVTunits";
            this.cbVTunits.Size = new System.Drawing.Size(57, 26);
            this.cbVTunits.TabIndex = 5;
            // 
            // cbUrange
            // 
            this.cbUrange.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbUrange.FormattingEnabled = true;
            this.cbUrange.Location = new System.Drawing.Point(202, 60);
            this.cbUrange.Name = "cbUrange";
            this.cbUrange.Size = new System.Drawing.Size(110, 26);
            this.cbUrange.TabIndex = 1;
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Location = new System.Drawing.Point(13, 153);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(56, 18);
            this.label34.TabIndex = 0;
            this.label34.Text = "VT ratio:";
            // 
            // lblRangeType
            // 
            this.lblRangeType.Font = new System.Drawing.Font("Trebuchet MS", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblRangeType.Location = new System.Drawing.Point(330, 72);
            this.lblRangeType.Name = "lblRangeType";
            this.lblRangeType.Size = new System.Drawing.Size(28, 18);
            this.lblRangeType.TabIndex = 0;
            this.lblRangeType.Text = "L-N";
            // 
            // label41
            // 
            this.label41.Location = new System.Drawing.Point(320, 64);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(16, 18);
            this.label41.TabIndex = 0;
            this.label41.Text = "V";
            this.label41.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label33
            // 
            this.label33.Font = new System.Drawing.Font("Trebuchet MS", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label33.Location = new System.Drawing.Point(331, 104);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(28, 18);
            this.label33.TabIndex = 0;
            this.label33.Text = "L-L";
            // 
            // lblVTunit
            // 
            this.lblVTunit.Location = new System.Drawing.Point(299, 96);
            this.lblVTunit.Name = "lblVTunit";
            this.lblVTunit.Size = new System.Drawing.Size(37, 18);
            this.lblVTunit.TabIndex = 0;
            this.lblVTunit.Text = "V";
            this.lblVTunit.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label38
            // 
            this.label38.Location = new System.Drawing.Point(243, 154);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(16, 18);
            this.label38.TabIndex = 0;
            this.label38.Text = "/";
            this.label38.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label40
            // 
            this.label40.Location = new System.Drawing.Point(338, 155);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(16, 18);
            this.label40.TabIndex = 0;
            this.label40.Text = "V";
            this.label40.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblVinputRange
            // 
            this.lblVinputRange.AutoSize = true;
            this.lblVinputRange.Location = new System.Drawing.Point(13, 63);
            this.lblVinputRange.Name = "lblVinputRange";
            this.lblVinputRange.Size = new System.Drawing.Size(76, 18);
            this.lblVinputRange.TabIndex = 0;
            this.lblVinputRange.Text = "Input range:";
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Location = new System.Drawing.Point(13, 95);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(126, 18);
            this.label37.TabIndex = 0;
            this.label37.Text = "Nominal Line Voltage:";
            // 
            // tabRewiring
            // 
            this.tabRewiring.Controls.Add(this.btnReset);
            this.tabRewiring.Controls.Add(this.lblRewiringExplain);
            this.tabRewiring.Controls.Add(this.grpRewireCurrent);
            this.tabRewiring.Controls.Add(this.grpRewireVoltage);
            this.tabRewiring.Location = new System.Drawing.Point(4, 34);
            this.tabRewiring.Name = "tabRewiring";
            this.tabRewiring.Size = new System.Drawing.Size(591, 711);
            this.tabRewiring.TabIndex = 5;
            this.tabRewiring.Text = "Channel Rewiring";
            this.tabRewiring.UseVisualStyleBackColor = true;
            // 
            // btnReset
            // 
            this.btnReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnReset.Location = new System.Drawing.Point(16, 653);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(401, 41);
            this.btnReset.TabIndex = 10;
            this.btnReset.Text = "Reset rewiring";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // lblRewiringExplain
            // 
            this.lblRewiringExplain.ForeColor = System.Drawing.Color.DarkGreen;
            this.lblRewiringExplain.Location = new System.Drawing.Point(16, 374);
            this.lblRewiringExplain.Name = "lblRewiringExplain";
            this.lblRewiringExplain.Size = new System.Drawing.Size(403, 251);
            this.lblRewiringExplain.TabIndex = 9;
            this.lblRewiringExplain.Text = "No rewiring has been applied (default).";
            // 
            // grpRewireCurrent
            // 
            this.grpRewireCurrent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpRewireCurrent.Controls.Add(this.cmbInvertI4);
            this.grpRewireCurrent.Controls.Add(this.cmbInvertI3);
            this.grpRewireCurrent.Controls.Add(this.cmbInvertI2);
            this.grpRewireCurrent.Controls.Add(this.cmbInvertI1);
            this.grpRewireCurrent.Controls.Add(this.cmbRewireI4src);
            this.grpRewireCurrent.Controls.Add(this.cmbRewireI3src);
            this.grpRewireCurrent.Controls.Add(this.cmbRewireI2src);
            this.grpRewireCurrent.Controls.Add(this.cmbRewireI1src);
            this.grpRewireCurrent.Controls.Add(this.label53);
            this.grpRewireCurrent.Controls.Add(this.label54);
            this.grpRewireCurrent.Controls.Add(this.label55);
            this.grpRewireCurrent.Controls.Add(this.label56);
            this.grpRewireCurrent.Controls.Add(this.label57);
            this.grpRewireCurrent.Controls.Add(this.label58);
            this.grpRewireCurrent.Controls.Add(this.label59);
            this.grpRewireCurrent.Controls.Add(this.label60);
            this.grpRewireCurrent.Location = new System.Drawing.Point(15, 194);
            this.grpRewireCurrent.Name = "grpRewireCurrent";
            this.grpRewireCurrent.Size = new System.Drawing.Size(563, 171);
            this.grpRewireCurrent.TabIndex = 8;
            this.grpRewireCurrent.TabStop = false;
            this.grpRewireCurrent.Text = "Current channels";
            // 
            // cmbInvertI4
            // 
            this.cmbInvertI4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertI4.FormattingEnabled = true;
            this.cmbInvertI4.Location = new System.Drawing.Point(166, 127);
            this.cmbInvertI4.Name = "cmbInvertI4";
            this.cmbInvertI4.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertI4.TabIndex = 0;
            // 
            // cmbInvertI3
            // 
            this.cmbInvertI3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertI3.FormattingEnabled = true;
            this.cmbInvertI3.Location = new System.Drawing.Point(166, 93);
            this.cmbInvertI3.Name = "cmbInvertI3";
            this.cmbInvertI3.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertI3.TabIndex = 0;
            // 
            // cmbInvertI2
            // 
            this.cmbInvertI2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertI2.FormattingEnabled = true;
            this.cmbInvertI2.Location = new System.Drawing.Point(166, 59);
            this.cmbInvertI2.Name = "cmbInvertI2";
            this.cmbInvertI2.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertI2.TabIndex = 0;
            // 
            // cmbInvertI1
            // 
            this.cmbInvertI1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertI1.FormattingEnabled = true;
            this.cmbInvertI1.Location = new System.Drawing.Point(166, 26);
            this.cmbInvertI1.Name = "cmbInvertI1";
            this.cmbInvertI1.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertI1.TabIndex = 0;
            // 
            // cmbRewireI4src
            // 
            this.cmbRewireI4src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireI4src.FormattingEnabled = true;
            this.cmbRewireI4src.Location = new System.Drawing.Point(13, 127);
            this.cmbRewireI4src.Name = "cmbRewireI4src";
            this.cmbRewireI4src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireI4src.TabIndex = 0;
            // 
            // cmbRewireI3src
            // 
            this.cmbRewireI3src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireI3src.FormattingEnabled = true;
            this.cmbRewireI3src.Location = new System.Drawing.Point(13, 93);
            this.cmbRewireI3src.Name = "cmbRewireI3src";
            this.cmbRewireI3src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireI3src.TabIndex = 0;
            // 
            // cmbRewireI2src
            // 
            this.cmbRewireI2src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireI2src.FormattingEnabled = true;
            this.cmbRewireI2src.Location = new System.Drawing.Point(13, 59);
            this.cmbRewireI2src.Name = "cmbRewireI2src";
            this.cmbRewireI2src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireI2src.TabIndex = 0;
            // 
            // cmbRewireI1src
            // 
            this.cmbRewireI1src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireI1src.FormattingEnabled = true;
            this.cmbRewireI1src.Location = new System.Drawing.Point(13, 26);
            this.cmbRewireI1src.Name = "cmbRewireI1src";
            this.cmbRewireI1src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireI1src.TabIndex = 0;
            // 
            // label53
            // 
            this.label53.AutoSize = true;
            this.label53.Location = new System.Drawing.Point(129, 131);
            this.label53.Name = "label53";
            this.label53.Size = new System.Drawing.Size(30, 18);
            this.label53.TabIndex = 0;
            this.label53.Text = "---->";
            // 
            // label54
            // 
            this.label54.AutoSize = true;
            this.label54.Location = new System.Drawing.Point(129, 97);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(30, 18);
            this.label54.TabIndex = 0;
            this.label54.Text = "---->";
            // 
            // label55
            // 
            this.label55.AutoSize = true;
            this.label55.Location = new System.Drawing.Point(129, 63);
            this.label55.Name = "label55";
            this.label55.Size = new System.Drawing.Size(30, 18);
            this.label55.TabIndex = 0;
            this.label55.Text = "---->";
            // 
            // label56
            // 
            this.label56.AutoSize = true;
            this.label56.Location = new System.Drawing.Point(129, 30);
            this.label56.Name = "label56";
            this.label56.Size = new System.Drawing.Size(30, 18);
            this.label56.TabIndex = 0;
            this.label56.Text = "---->";
            // 
            // label57
            // 
            this.label57.AutoSize = true;
            this.label57.Location = new System.Drawing.Point(297, 131);
            this.label57.Name = "label57";
            this.label57.Size = new System.Drawing.Size(47, 18);
            this.label57.TabIndex = 0;
            this.label57.Text = "---->  I4";
            // 
            // label58
            // 
            this.label58.AutoSize = true;
            this.label58.Location = new System.Drawing.Point(297, 97);
            this.label58.Name = "label58";
            this.label58.Size = new System.Drawing.Size(47, 18);
            this.label58.TabIndex = 0;
            this.label58.Text = "---->  I3";
            // 
            // label59
            // 
            this.label59.AutoSize = true;
            this.label59.Location = new System.Drawing.Point(297, 63);
            this.label59.Name = "label59";
            this.label59.Size = new System.Drawing.Size(47, 18);
            this.label59.TabIndex = 0;
            this.label59.Text = "---->  I2";
            // 
            // label60
            // 
            this.label60.AutoSize = true;
            this.label60.Location = new System.Drawing.Point(297, 30);
            this.label60.Name = "label60";
            this.label60.Size = new System.Drawing.Size(47, 18);
            this.label60.TabIndex = 0;
            this.label60.Text = "---->  I1";
            // 
            // grpRewireVoltage
            // 
            this.grpRewireVoltage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpRewireVoltage.Controls.Add(this.cmbInvertU4);
            this.grpRewireVoltage.Controls.Add(this.cmbInvertU3);
            this.grpRewireVoltage.Controls.Add(this.cmbInvertU2);
            this.grpRewireVoltage.Controls.Add(this.cmbInvertU1);
            this.grpRewireVoltage.Controls.Add(this.cmbRewireU4src);
            this.grpRewireVoltage.Controls.Add(this.cmbRewireU3src);
            this.grpRewireVoltage.Controls.Add(this.cmbRewireU2src);
            this.grpRewireVoltage.Controls.Add(this.cmbRewireU1src);
            this.grpRewireVoltage.Controls.Add(this.label52);
            this.grpRewireVoltage.Controls.Add(this.label31);
            this.grpRewireVoltage.Controls.Add(this.label29);
            this.grpRewireVoltage.Controls.Add(this.label26);
            this.grpRewireVoltage.Controls.Add(this.label32);
            this.grpRewireVoltage.Controls.Add(this.label30);
            this.grpRewireVoltage.Controls.Add(this.label27);
            this.grpRewireVoltage.Controls.Add(this.label28);
            this.grpRewireVoltage.Location = new System.Drawing.Point(15, 13);
            this.grpRewireVoltage.Name = "grpRewireVoltage";
            this.grpRewireVoltage.Size = new System.Drawing.Size(563, 171);
            this.grpRewireVoltage.TabIndex = 8;
            this.grpRewireVoltage.TabStop = false;
            this.grpRewireVoltage.Text = "Voltage channels";
            // 
            // cmbInvertU4
            // 
            this.cmbInvertU4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertU4.FormattingEnabled = true;
            this.cmbInvertU4.Location = new System.Drawing.Point(166, 127);
            this.cmbInvertU4.Name = "cmbInvertU4";
            this.cmbInvertU4.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertU4.TabIndex = 0;
            // 
            // cmbInvertU3
            // 
            this.cmbInvertU3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertU3.FormattingEnabled = true;
            this.cmbInvertU3.Location = new System.Drawing.Point(166, 93);
            this.cmbInvertU3.Name = "cmbInvertU3";
            this.cmbInvertU3.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertU3.TabIndex = 0;
            // 
            // cmbInvertU2
            // 
            this.cmbInvertU2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertU2.FormattingEnabled = true;
            this.cmbInvertU2.Location = new System.Drawing.Point(166, 59);
            this.cmbInvertU2.Name = "cmbInvertU2";
            this.cmbInvertU2.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertU2.TabIndex = 0;
            // 
            // cmbInvertU1
            // 
            this.cmbInvertU1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInvertU1.FormattingEnabled = true;
            this.cmbInvertU1.Location = new System.Drawing.Point(166, 26);
            this.cmbInvertU1.Name = "cmbInvertU1";
            this.cmbInvertU1.Size = new System.Drawing.Size(125, 26);
            this.cmbInvertU1.TabIndex = 0;
            // 
            // cmbRewireU4src
            // 
            this.cmbRewireU4src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireU4src.FormattingEnabled = true;
            this.cmbRewireU4src.Location = new System.Drawing.Point(13, 127);
            this.cmbRewireU4src.Name = "cmbRewireU4src";
            this.cmbRewireU4src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireU4src.TabIndex = 0;
            // 
            // cmbRewireU3src
            // 
            this.cmbRewireU3src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireU3src.FormattingEnabled = true;
            this.cmbRewireU3src.Location = new System.Drawing.Point(13, 93);
            this.cmbRewireU3src.Name = "cmbRewireU3src";
            this.cmbRewireU3src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireU3src.TabIndex = 0;
            // 
            // cmbRewireU2src
            // 
            this.cmbRewireU2src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireU2src.FormattingEnabled = true;
            this.cmbRewireU2src.Location = new System.Drawing.Point(13, 59);
            this.cmbRewireU2src.Name = "cmbRewireU2src";
            this.cmbRewireU2src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireU2src.TabIndex = 0;
            // 
            // cmbRewireU1src
            // 
            this.cmbRewireU1src.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRewireU1src.FormattingEnabled = true;
            this.cmbRewireU1src.Location = new System.Drawing.Point(13, 26);
            this.cmbRewireU1src.Name = "cmbRewireU1src";
            this.cmbRewireU1src.Size = new System.Drawing.Size(107, 26);
            this.cmbRewireU1src.TabIndex = 0;
            // 
            // label52
            // 
            this.label52.AutoSize = true;
            this.label52.Location = new System.Drawing.Point(129, 131);
            this.label52.Name = "label52";
            this.label52.Size = new System.Drawing.Size(30, 18);
            this.label52.TabIndex = 0;
            this.label52.Text = "---->";
            // 
            // label31
            // 
            this.label31.AutoSize = true;
            this.label31.Location = new System.Drawing.Point(129, 97);
            this.label31.Name = "label31";
            this.label31.Size = new System.Drawing.Size(30, 18);
            this.label31.TabIndex = 0;
            this.label31.Text = "---->";
            // 
            // label29
            // 
            this.label29.AutoSize = true;
            this.label29.Location = new System.Drawing.Point(129, 63);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(30, 18);
            this.label29.TabIndex = 0;
            this.label29.Text = "---->";
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(129, 30);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(30, 18);
            this.label26.TabIndex = 0;
            this.label26.Text = "---->";
            // 
            // label32
            // 
            this.label32.AutoSize = true;
            this.label32.Location = new System.Drawing.Point(297, 131);
            this.label32.Name = "label32";
            this.label32.Size = new System.Drawing.Size(52, 18);
            this.label32.TabIndex = 0;
            this.label32.Text = "---->  U4";
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Location = new System.Drawing.Point(297, 97);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(52, 18);
            this.label30.TabIndex = 0;
            this.label30.Text = "---->  U3";
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(297, 63);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(52, 18);
            this.label27.TabIndex = 0;
            this.label27.Text = "---->  U2";
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(297, 30);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(52, 18);
            this.label28.TabIndex = 0;
            this.label28.Text = "---->  U1";
            // 
            // tabDigitals
            // 
            this.tabDigitals.Controls.Add(this.label2);
            this.tabDigitals.Controls.Add(this.label1);
            this.tabDigitals.Controls.Add(this.groupDigInputs);
            this.tabDigitals.Controls.Add(this.groupDigOutputs);
            this.tabDigitals.Controls.Add(this.grpDigitals);
            this.tabDigitals.Location = new System.Drawing.Point(4, 34);
            this.tabDigitals.Name = "tabDigitals";
            this.tabDigitals.Size = new System.Drawing.Size(591, 711);
            this.tabDigitals.TabIndex = 4;
            this.tabDigitals.Text = "Digital I/O";
            this.tabDigitals.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Trebuchet MS", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Maroon;
            this.label2.Location = new System.Drawing.Point(13, 278);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(564, 41);
            this.label2.TabIndex = 48;
            this.label2.Text = "Warning! Output state will be immediatelly changed when one of the buttons below " +
    "is clicked.";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 205);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(565, 38);
            this.label1.TabIndex = 48;
            this.label1.Text = "If the outputs are configured for remote (PDC) control, they can also be controll" +
    "ed directly using this tool.";
            // 
            // groupDigInputs
            // 
            this.groupDigInputs.Controls.Add(this.di4_1);
            this.groupDigInputs.Controls.Add(this.di3_1);
            this.groupDigInputs.Controls.Add(this.di2_1);
            this.groupDigInputs.Controls.Add(this.di1_1);
            this.groupDigInputs.Controls.Add(this.di4_0);
            this.groupDigInputs.Controls.Add(this.di3_0);
            this.groupDigInputs.Controls.Add(this.di2_0);
            this.groupDigInputs.Controls.Add(this.di1_0);
            this.groupDigInputs.Controls.Add(this.label16);
            this.groupDigInputs.Controls.Add(this.label17);
            this.groupDigInputs.Controls.Add(this.label18);
            this.groupDigInputs.Controls.Add(this.label19);
            this.groupDigInputs.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.groupDigInputs.Location = new System.Drawing.Point(12, 395);
            this.groupDigInputs.Name = "groupDigInputs";
            this.groupDigInputs.Size = new System.Drawing.Size(565, 69);
            this.groupDigInputs.TabIndex = 46;
            this.groupDigInputs.TabStop = false;
            this.groupDigInputs.Text = "Digital Inputs";
            // 
            // di4_1
            // 
            this.di4_1.BackColor = System.Drawing.Color.LightGray;
            this.di4_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di4_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di4_1.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di4_1.Location = new System.Drawing.Point(332, 28);
            this.di4_1.Name = "di4_1";
            this.di4_1.Size = new System.Drawing.Size(24, 28);
            this.di4_1.TabIndex = 0;
            this.di4_1.Text = "1";
            this.di4_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di3_1
            // 
            this.di3_1.BackColor = System.Drawing.Color.LightGray;
            this.di3_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di3_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di3_1.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di3_1.Location = new System.Drawing.Point(247, 28);
            this.di3_1.Name = "di3_1";
            this.di3_1.Size = new System.Drawing.Size(24, 28);
            this.di3_1.TabIndex = 0;
            this.di3_1.Text = "1";
            this.di3_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di2_1
            // 
            this.di2_1.BackColor = System.Drawing.Color.LightGray;
            this.di2_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di2_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di2_1.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di2_1.Location = new System.Drawing.Point(163, 28);
            this.di2_1.Name = "di2_1";
            this.di2_1.Size = new System.Drawing.Size(24, 28);
            this.di2_1.TabIndex = 0;
            this.di2_1.Text = "1";
            this.di2_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di1_1
            // 
            this.di1_1.BackColor = System.Drawing.Color.LightGray;
            this.di1_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di1_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di1_1.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di1_1.Location = new System.Drawing.Point(79, 28);
            this.di1_1.Name = "di1_1";
            this.di1_1.Size = new System.Drawing.Size(24, 28);
            this.di1_1.TabIndex = 0;
            this.di1_1.Text = "1";
            this.di1_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di4_0
            // 
            this.di4_0.BackColor = System.Drawing.Color.LightGray;
            this.di4_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di4_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di4_0.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di4_0.Location = new System.Drawing.Point(307, 28);
            this.di4_0.Name = "di4_0";
            this.di4_0.Size = new System.Drawing.Size(24, 28);
            this.di4_0.TabIndex = 0;
            this.di4_0.Text = "0";
            this.di4_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di3_0
            // 
            this.di3_0.BackColor = System.Drawing.Color.LightGray;
            this.di3_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di3_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di3_0.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di3_0.Location = new System.Drawing.Point(222, 28);
            this.di3_0.Name = "di3_0";
            this.di3_0.Size = new System.Drawing.Size(24, 28);
            this.di3_0.TabIndex = 0;
            this.di3_0.Text = "0";
            this.di3_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di2_0
            // 
            this.di2_0.BackColor = System.Drawing.Color.LightGray;
            this.di2_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di2_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di2_0.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di2_0.Location = new System.Drawing.Point(138, 28);
            this.di2_0.Name = "di2_0";
            this.di2_0.Size = new System.Drawing.Size(24, 28);
            this.di2_0.TabIndex = 0;
            this.di2_0.Text = "0";
            this.di2_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // di1_0
            // 
            this.di1_0.BackColor = System.Drawing.Color.LightGray;
            this.di1_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.di1_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.di1_0.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.di1_0.Location = new System.Drawing.Point(54, 28);
            this.di1_0.Name = "di1_0";
            this.di1_0.Size = new System.Drawing.Size(24, 28);
            this.di1_0.TabIndex = 0;
            this.di1_0.Text = "0";
            this.di1_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label16
            // 
            this.label16.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label16.Location = new System.Drawing.Point(287, 32);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(34, 20);
            this.label16.TabIndex = 1;
            this.label16.Text = "I4";
            // 
            // label17
            // 
            this.label17.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label17.Location = new System.Drawing.Point(202, 32);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(34, 20);
            this.label17.TabIndex = 1;
            this.label17.Text = "I3";
            // 
            // label18
            // 
            this.label18.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label18.Location = new System.Drawing.Point(118, 32);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(34, 20);
            this.label18.TabIndex = 1;
            this.label18.Text = "I2";
            // 
            // label19
            // 
            this.label19.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label19.Location = new System.Drawing.Point(34, 32);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(34, 20);
            this.label19.TabIndex = 1;
            this.label19.Text = "I1";
            // 
            // groupDigOutputs
            // 
            this.groupDigOutputs.Controls.Add(this.do4_1);
            this.groupDigOutputs.Controls.Add(this.do3_1);
            this.groupDigOutputs.Controls.Add(this.do2_1);
            this.groupDigOutputs.Controls.Add(this.do1_1);
            this.groupDigOutputs.Controls.Add(this.do4_0);
            this.groupDigOutputs.Controls.Add(this.do3_0);
            this.groupDigOutputs.Controls.Add(this.do2_0);
            this.groupDigOutputs.Controls.Add(this.do1_0);
            this.groupDigOutputs.Controls.Add(this.label11);
            this.groupDigOutputs.Controls.Add(this.label7);
            this.groupDigOutputs.Controls.Add(this.label4);
            this.groupDigOutputs.Controls.Add(this.label3);
            this.groupDigOutputs.Location = new System.Drawing.Point(12, 322);
            this.groupDigOutputs.Name = "groupDigOutputs";
            this.groupDigOutputs.Size = new System.Drawing.Size(565, 69);
            this.groupDigOutputs.TabIndex = 47;
            this.groupDigOutputs.TabStop = false;
            this.groupDigOutputs.Text = "Digital Outputs";
            // 
            // do4_1
            // 
            this.do4_1.BackColor = System.Drawing.Color.LightGray;
            this.do4_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do4_1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do4_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do4_1.Location = new System.Drawing.Point(332, 28);
            this.do4_1.Name = "do4_1";
            this.do4_1.Size = new System.Drawing.Size(24, 28);
            this.do4_1.TabIndex = 0;
            this.do4_1.Text = "1";
            this.do4_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do3_1
            // 
            this.do3_1.BackColor = System.Drawing.Color.LightGray;
            this.do3_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do3_1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do3_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do3_1.Location = new System.Drawing.Point(247, 28);
            this.do3_1.Name = "do3_1";
            this.do3_1.Size = new System.Drawing.Size(24, 28);
            this.do3_1.TabIndex = 0;
            this.do3_1.Text = "1";
            this.do3_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do2_1
            // 
            this.do2_1.BackColor = System.Drawing.Color.LightGray;
            this.do2_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do2_1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do2_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do2_1.Location = new System.Drawing.Point(163, 28);
            this.do2_1.Name = "do2_1";
            this.do2_1.Size = new System.Drawing.Size(24, 28);
            this.do2_1.TabIndex = 0;
            this.do2_1.Text = "1";
            this.do2_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do1_1
            // 
            this.do1_1.BackColor = System.Drawing.Color.LightGray;
            this.do1_1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do1_1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do1_1.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do1_1.Location = new System.Drawing.Point(79, 28);
            this.do1_1.Name = "do1_1";
            this.do1_1.Size = new System.Drawing.Size(24, 28);
            this.do1_1.TabIndex = 0;
            this.do1_1.Text = "1";
            this.do1_1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do4_0
            // 
            this.do4_0.BackColor = System.Drawing.Color.LightGray;
            this.do4_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do4_0.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do4_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do4_0.Location = new System.Drawing.Point(307, 28);
            this.do4_0.Name = "do4_0";
            this.do4_0.Size = new System.Drawing.Size(24, 28);
            this.do4_0.TabIndex = 0;
            this.do4_0.Text = "0";
            this.do4_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do3_0
            // 
            this.do3_0.BackColor = System.Drawing.Color.LightGray;
            this.do3_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do3_0.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do3_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do3_0.Location = new System.Drawing.Point(222, 28);
            this.do3_0.Name = "do3_0";
            this.do3_0.Size = new System.Drawing.Size(24, 28);
            this.do3_0.TabIndex = 0;
            this.do3_0.Text = "0";
            this.do3_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do2_0
            // 
            this.do2_0.BackColor = System.Drawing.Color.LightGray;
            this.do2_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do2_0.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do2_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do2_0.Location = new System.Drawing.Point(138, 28);
            this.do2_0.Name = "do2_0";
            this.do2_0.Size = new System.Drawing.Size(24, 28);
            this.do2_0.TabIndex = 0;
            this.do2_0.Text = "0";
            this.do2_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // do1_0
            // 
            this.do1_0.BackColor = System.Drawing.Color.LightGray;
            this.do1_0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.do1_0.Cursor = System.Windows.Forms.Cursors.Hand;
            this.do1_0.Font = new System.Drawing.Font("Trebuchet MS", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.do1_0.Location = new System.Drawing.Point(54, 28);
            this.do1_0.Name = "do1_0";
            this.do1_0.Size = new System.Drawing.Size(24, 28);
            this.do1_0.TabIndex = 0;
            this.do1_0.Text = "0";
            this.do1_0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(283, 32);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(34, 20);
            this.label11.TabIndex = 1;
            this.label11.Text = "O4";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(198, 32);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(34, 20);
            this.label7.TabIndex = 1;
            this.label7.Text = "O3";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(114, 32);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(34, 20);
            this.label4.TabIndex = 1;
            this.label4.Text = "O2";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(30, 32);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(34, 20);
            this.label3.TabIndex = 1;
            this.label3.Text = "O1";
            // 
            // grpDigitals
            // 
            this.grpDigitals.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpDigitals.Controls.Add(this.cbDig4);
            this.grpDigitals.Controls.Add(this.label51);
            this.grpDigitals.Controls.Add(this.cbDig3);
            this.grpDigitals.Controls.Add(this.label48);
            this.grpDigitals.Controls.Add(this.cbDig2);
            this.grpDigitals.Controls.Add(this.label42);
            this.grpDigitals.Controls.Add(this.cbDig1);
            this.grpDigitals.Controls.Add(this.label36);
            this.grpDigitals.Location = new System.Drawing.Point(12, 13);
            this.grpDigitals.Name = "grpDigitals";
            this.grpDigitals.Size = new System.Drawing.Size(565, 183);
            this.grpDigitals.TabIndex = 8;
            this.grpDigitals.TabStop = false;
            this.grpDigitals.Text = "Digital Output Configuration";
            // 
            // cbDig4
            // 
            this.cbDig4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDig4.FormattingEnabled = true;
            this.cbDig4.Location = new System.Drawing.Point(56, 135);
            this.cbDig4.Name = "cbDig4";
            this.cbDig4.Size = new System.Drawing.Size(294, 26);
            this.cbDig4.TabIndex = 0;
            // 
            // label51
            // 
            this.label51.AutoSize = true;
            this.label51.Location = new System.Drawing.Point(14, 139);
            this.label51.Name = "label51";
            this.label51.Size = new System.Drawing.Size(34, 18);
            this.label51.TabIndex = 0;
            this.label51.Text = "DO4:";
            // 
            // cbDig3
            // 
            this.cbDig3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDig3.FormattingEnabled = true;
            this.cbDig3.Location = new System.Drawing.Point(56, 101);
            this.cbDig3.Name = "cbDig3";
            this.cbDig3.Size = new System.Drawing.Size(294, 26);
            this.cbDig3.TabIndex = 0;
            // 
            // label48
            // 
            this.label48.AutoSize = true;
            this.label48.Location = new System.Drawing.Point(14, 105);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(34, 18);
            this.label48.TabIndex = 0;
            this.label48.Text = "DO3:";
            // 
            // cbDig2
            // 
            this.cbDig2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDig2.FormattingEnabled = true;
            this.cbDig2.Location = new System.Drawing.Point(56, 67);
            this.cbDig2.Name = "cbDig2";
            this.cbDig2.Size = new System.Drawing.Size(294, 26);
            this.cbDig2.TabIndex = 0;
            // 
            // label42
            // 
            this.label42.AutoSize = true;
            this.label42.Location = new System.Drawing.Point(14, 71);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(34, 18);
            this.label42.TabIndex = 0;
            this.label42.Text = "DO2:";
            // 
            // cbDig1
            // 
            this.cbDig1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDig1.FormattingEnabled = true;
            this.cbDig1.Location = new System.Drawing.Point(56, 33);
            this.cbDig1.Name = "cbDig1";
            this.cbDig1.Size = new System.Drawing.Size(294, 26);
            this.cbDig1.TabIndex = 0;
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Location = new System.Drawing.Point(14, 37);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(34, 18);
            this.label36.TabIndex = 0;
            this.label36.Text = "DO1:";
            // 
            // tabLogs
            // 
            this.tabLogs.Controls.Add(this.cbAutoScroll);
            this.tabLogs.Controls.Add(this.tbUserLog);
            this.tabLogs.Controls.Add(this.btnEnableLogging);
            this.tabLogs.Location = new System.Drawing.Point(4, 34);
            this.tabLogs.Name = "tabLogs";
            this.tabLogs.Size = new System.Drawing.Size(591, 711);
            this.tabLogs.TabIndex = 8;
            this.tabLogs.Text = "Diagnostics";
            this.tabLogs.UseVisualStyleBackColor = true;
            // 
            // cbAutoScroll
            // 
            this.cbAutoScroll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbAutoScroll.AutoSize = true;
            this.cbAutoScroll.Checked = true;
            this.cbAutoScroll.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbAutoScroll.Location = new System.Drawing.Point(496, 10);
            this.cbAutoScroll.Name = "cbAutoScroll";
            this.cbAutoScroll.Size = new System.Drawing.Size(87, 22);
            this.cbAutoScroll.TabIndex = 2;
            this.cbAutoScroll.Text = "Auto scroll";
            this.cbAutoScroll.UseVisualStyleBackColor = true;
            // 
            // tbUserLog
            // 
            this.tbUserLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbUserLog.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbUserLog.Location = new System.Drawing.Point(10, 59);
            this.tbUserLog.Name = "tbUserLog";
            this.tbUserLog.Size = new System.Drawing.Size(569, 642);
            this.tbUserLog.TabIndex = 1;
            this.tbUserLog.Text = "";
            // 
            // btnEnableLogging
            // 
            this.btnEnableLogging.Location = new System.Drawing.Point(9, 10);
            this.btnEnableLogging.Name = "btnEnableLogging";
            this.btnEnableLogging.Size = new System.Drawing.Size(205, 40);
            this.btnEnableLogging.TabIndex = 0;
            this.btnEnableLogging.Text = "Enable detailed PMU logging";
            this.btnEnableLogging.UseVisualStyleBackColor = true;
            this.btnEnableLogging.Click += new System.EventHandler(this.btnEnableLogging_Click);
            // 
            // tooltip
            // 
            this.tooltip.AutomaticDelay = 200;
            this.tooltip.UseAnimation = false;
            this.tooltip.UseFading = false;
            // 
            // RemoteConfigTabs
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.cfgTabs);
            this.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "RemoteConfigTabs";
            this.Size = new System.Drawing.Size(602, 755);
            this.cfgTabs.ResumeLayout(false);
            this.tabWelcome.ResumeLayout(false);
            this.tabStatus.ResumeLayout(false);
            this.newLcdPanel.ResumeLayout(false);
            this.grpMeasurements.ResumeLayout(false);
            this.grpMeasurements.PerformLayout();
            this.panelAvgCounts.ResumeLayout(false);
            this.panelAvgCounts.PerformLayout();
            this.tabLcdScreen.ResumeLayout(false);
            this.oldKeyboardPanel.ResumeLayout(false);
            this.oldKeyboardPanel.PerformLayout();
            this.tabC37Cfg.ResumeLayout(false);
            this.cfgC37Panel.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.grpLinkA.ResumeLayout(false);
            this.grpLinkB.ResumeLayout(false);
            this.grpLinkC.ResumeLayout(false);
            this.grpLinkD.ResumeLayout(false);
            this.grpEth.ResumeLayout(false);
            this.grpEth.PerformLayout();
            this.tabAlvedexCfg.ResumeLayout(false);
            this.cfgAlvedexPanel.ResumeLayout(false);
            this.grpSerial.ResumeLayout(false);
            this.grpSerial.PerformLayout();
            this.grpWam.ResumeLayout(false);
            this.grpWam.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbWamPmuId)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbWamEthPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbWamGprsPort)).EndInit();
            this.grpGprs.ResumeLayout(false);
            this.grpGprs.PerformLayout();
            this.tabMeasSetup.ResumeLayout(false);
            this.cfgMeasSetupPanel.ResumeLayout(false);
            this.grpMeasSetupFreq.ResumeLayout(false);
            this.grpMeasSetupFreq.PerformLayout();
            this.grpMeasSetupCurrent.ResumeLayout(false);
            this.grpMeasSetupCurrent.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbCTprimary)).EndInit();
            this.grpMeasSetupVoltage.ResumeLayout(false);
            this.grpMeasSetupVoltage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbUnominal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbVTprimary)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbVTsecondary)).EndInit();
            this.tabRewiring.ResumeLayout(false);
            this.grpRewireCurrent.ResumeLayout(false);
            this.grpRewireCurrent.PerformLayout();
            this.grpRewireVoltage.ResumeLayout(false);
            this.grpRewireVoltage.PerformLayout();
            this.tabDigitals.ResumeLayout(false);
            this.groupDigInputs.ResumeLayout(false);
            this.groupDigOutputs.ResumeLayout(false);
            this.grpDigitals.ResumeLayout(false);
            this.grpDigitals.PerformLayout();
            this.tabLogs.ResumeLayout(false);
            this.tabLogs.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
