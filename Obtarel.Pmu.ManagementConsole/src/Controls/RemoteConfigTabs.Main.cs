/*
 * Builds a tabbed remote view of a PMU in which one constructor prepares every control before use.
 * It first gathers designer controls into arrays, then fills each combo box with name/value
 * options from a DeviceConfigGui. It then wires the event handlers, sets up the chart and the LCD
 * font, and attaches a background log appender unless running in the designer. Properties below
 * show or hide the welcome and status tabs and switch between the old graphic screen with its own
 * keys and the rack text panel. The remaining fields hold the designer-made controls that the
 * constructor and handlers reach by name.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.WinForms.Components;
using Obtarel.WinForms.Controls;
using Obtarel.WinForms.Extensions;
using ZedGraph;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    /// <summary>
    /// A PMU's remote screen, status and configuration in tabs; the host sends what the events ask for
    /// and hands the device's answers to the Display* and WriteToGui methods.
    /// </summary>
    partial class RemoteConfigTabs
    {
        /// <summary>
        /// LogMsg writes to this logger only while VerboseLogging is set.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteConfigTabs));
        // The rotation operator a = 1 at 120 degrees of the symmetrical components.
        private static readonly VectorValue _a = VectorValue.CreateUnitVector(QuantityType.Voltage, 0, 2 * Math.PI / 3);
        /// <summary>
        /// Static initializers run in textual order, so _a is already set here; moving this line
        /// above _a would build _aa from an unassigned _a. As a complex product of two unit vectors
        /// at 120 degrees, a squared lies at 240 degrees, the second operator of symmetrical
        /// components.
        /// </summary>
        private static readonly VectorValue _aa = _a * _a;
        /// <summary>
        /// Five entries, so any lookup by position must stay within indexes 0 to 4.
        /// </summary>
        private readonly Color[] _colorsByPhase = { Color.Gray, Color.Brown, Color.Black, Color.DarkGray, Color.Blue };
        /// <summary>
        /// Eight entries; a lookup by position past index 7 would throw.
        /// </summary>
        private readonly Color[] _chartColors = { Color.Brown, Color.Black, Color.Gray, Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple };
        /// <summary>
        /// One static FontSpec is shared by every instance of this control, so changing it in one
        /// place changes it for all; the nested initializer hides only its border.
        /// </summary>
        private static readonly FontSpec _fontSpec = new FontSpec("Arial", 9, Color.Black, false, false, false) { Border = { IsVisible = false } };
        /// <summary>
        /// Supplies every option list the constructor loads into the combo boxes.
        /// </summary>
        private readonly DeviceConfigGui _deviceConfig = new DeviceConfigGui();
        /// <summary>
        /// Filled in the constructor with the four voltage sources first and the four current
        /// sources after, an order the option loading relies on.
        /// </summary>
        private readonly ComboBox[] _rewireCombos;
        /// <summary>
        /// Same order as _rewireCombos: U1 to U4, then I1 to I4.
        /// </summary>
        private readonly ComboBox[] _invertCombos;
        /// <summary>
        /// Link panels in A, B, C, D order.
        /// </summary>
        private readonly C37118LinkCfg[] _linkCfgPanels;
        /// <summary>
        /// Left null in design mode, which is why disposal goes through a null-conditional call.
        /// </summary>
        private readonly RichTextBoxBackgroundLogAppender _logAppender;
        private VectorDiagram.Axis _voltage;
        private VectorDiagram.Axis _current;
        private ResxFontLoader _fontLoader;
        /// <summary>
        /// Starts true because the designer places both tabs in cfgTabs; the setters only remove or
        /// reinsert them.
        /// </summary>
        private bool _showWelcomeTab = true;
        private bool _showStatusTab = true;
        /// <summary>
        /// Defaults to false, but panel visibility changes only when the UseOldScreenPanel setter
        /// runs, not from this default.
        /// </summary>
        private bool _useOldScreenPanel;

        public RemoteConfigTabs()
        {
            // Must come first: the arrays and event hookups below read the designer controls,
            // which would still be null before this call.
            InitializeComponent();
            _rewireCombos = new[] { cmbRewireU1src, cmbRewireU2src, cmbRewireU3src, cmbRewireU4src, cmbRewireI1src, cmbRewireI2src, cmbRewireI3src, cmbRewireI4src };
            _invertCombos = new[] { cmbInvertU1, cmbInvertU2, cmbInvertU3, cmbInvertU4, cmbInvertI1, cmbInvertI2, cmbInvertI3, cmbInvertI4 };
            _linkCfgPanels = new[] { linkAcfg, linkBcfg, linkCcfg, linkDcfg };
            // Display and value members are set before any list is loaded, so each item shows
            // NameValuePair.Name and SelectedValue returns its Value.
            foreach (var combo in this.DescendantsOfType<ComboBox>())
            {
                combo.DisplayMember = nameof(NameValuePair.Name);
                combo.ValueMember = nameof(NameValuePair.Value);
            }
            ComboConfig(cbUwiring, _deviceConfig.GetUwiring());
            // The voltage range list starts as the 4-wire one; the wiring handler below replaces
            // it when 3-wire is chosen.
            ComboConfig(cbUrange, _deviceConfig.GetU4WRanges());
            ComboConfig(cbIRange, _deviceConfig.GetIRanges());
            ComboConfig(cbFreqGrid, _deviceConfig.GetFreqGrid());
            ComboConfig(cbFreqSyncChannel, _deviceConfig.GetFreqSyncChan());
            ComboConfig(cbFreqCalcAlgorithm, _deviceConfig.GetFreqCalc());
            ComboConfig(cbVTunits, _deviceConfig.GetVTunits());
            ComboConfig(cbCTunits, _deviceConfig.GetCTunits());
            ComboConfig(cbCTsecondary, _deviceConfig.GetCTsecondary());
            ComboConfig(cbDHCP, _deviceConfig.GetIpConfigTypes());
            ComboConfig(cbEthMedium, _deviceConfig.GetEthMediumTypes());
            ComboConfig(cbWamLinkType, _deviceConfig.GetWamLinkTypes());
            ComboConfig(cbMobileTechType, _deviceConfig.GetMobileLinkTypes());
            // Position decides the quantity: indexes 0 to 3 get voltage sources and 4 to 7 current
            // sources, so i = 5, cmbRewireI2src, gets the current list.
            for (var i = 0; i < _rewireCombos.Length; i++)
                ComboConfig(_rewireCombos[i], _deviceConfig.GetRewiringSource(i < 4 ? QuantityType.Voltage : QuantityType.Current));
            foreach (var combo in _invertCombos)
                ComboConfig(combo, _deviceConfig.GetInvertChannels());
            // All four digital combos receive the same option list, built from the one argument
            // shown.
            foreach (var combo in new[] { cbDig1, cbDig2, cbDig3, cbDig4 })
                ComboConfig(combo, _deviceConfig.GetDigitalConfig("PMU status signal"));
            // The range names differ between 3-wire (line-to-line) and 4-wire wiring.
            cbUwiring.SelectedIndexChanged += (s, e) => ComboConfig(cbUrange,
                Equals(cbUwiring.SelectedValue, WiringConfig.ThreeWire) ? _deviceConfig.GetU3WRanges() : _deviceConfig.GetU4WRanges(), true);
            // Any change to a source or an inversion combo runs the same OnRewiringChanged
            // handler.
            foreach (var combo in _rewireCombos.Concat(_invertCombos))
                combo.SelectedIndexChanged += OnRewiringChanged;
            // Every Button directly inside oldKeyboardPanel shares Buttons_MouseDown; buttons
            // nested deeper are not included by Controls.OfType.
            foreach (var button in oldKeyboardPanel.Controls.OfType<Button>())
                button.MouseDown += Buttons_MouseDown;
            // Each rack key's Tag pairs a label with its Keyboard code as a ushort; all six share
            // RackButtons_MouseDown, which receives the pressed button and its Tag as sender.
            rackbtnLeft.Tag = Tuple.Create("Left", (ushort)Keyboard.LEFT);
            rackbtnRight.Tag = Tuple.Create("Right", (ushort)Keyboard.RIGHT);
            rackbtnUp.Tag = Tuple.Create("Up", (ushort)Keyboard.UP);
            rackbtnDown.Tag = Tuple.Create("Down", (ushort)Keyboard.DOWN);
            rackbtnEnt.Tag = Tuple.Create("Ent", (ushort)Keyboard.ENTER);
            rackbtnEsc.Tag = Tuple.Create("Esc", (ushort)Keyboard.ESC);
            foreach (var button in new[] { rackbtnLeft, rackbtnRight, rackbtnUp, rackbtnDown, rackbtnEnt, rackbtnEsc })
                button.MouseDown += RackButtons_MouseDown;
            // Two labels per digital output, ending in _0 and _1, for outputs 1 to 4; all eight
            // share DO_Click.
            foreach (var label in new[] { do1_0, do1_1, do2_0, do2_1, do3_0, do3_1, do4_0, do4_1 })
                label.Click += DO_Click;
            tbMac.TextChanged += TbMac_TextChanged;
            cfgTabs.SelectedIndexChanged += CfgTabs_SelectedIndexChanged;
            // A range change calls ConfigureNominalVoltageBox with its default argument, while
            // toggling the VT checkbox passes false explicitly.
            cbUrange.SelectedIndexChanged += (s, e) => ConfigureNominalVoltageBox();
            cbVTenabled.CheckedChanged += (s, e) => ConfigureNominalVoltageBox(false);
            ConfigureZedGraph();
            LoadLcdFont();
            // Skipped in the designer, so _logAppender stays null there.
            if (!this.IsInDesignMode())
                _logAppender = new RichTextBoxBackgroundLogAppender(this, tbUserLog, () => cbAutoScroll.Checked, 500, true, null,
                    (evt, msg) => FormatLogs(evt, msg) is Tuple<Color, Color> colors ? (colors.Item1, colors.Item2) : ((Color, Color)?)null);
            // The null-conditional call covers the design-mode case where no appender was created.
            Disposed += (s, e) => _logAppender?.Dispose();
        }

        /// <summary>
        /// Plain auto-properties with no side effects when set, unlike ShowWelcomeTab and
        /// ShowStatusTab below.
        /// </summary>
        public bool NoWindowOnError { get; set; }
        public bool VerboseLogging { get; set; }
        public bool AdminMode { get; set; }
        public bool Enable3WSettings { get; set; }
        public bool EnableDigitals { get; set; }
        public bool EnableEthernetMedium { get; set; }
        public bool EnableGPRSSettings { get; set; }
        public bool EnablePreferredMobileTech { get; set; }
        public bool EnableRewiring { get; set; }
        public bool EnableWamLinkType { get; set; }
        public bool EnableAlvedexSettings { get; set; }

        public bool ShowWelcomeTab
        {
            get { return _showWelcomeTab; }
            // Storing the flag before ShowTab matters because ShowStatusTab reads _showWelcomeTab
            // to place its own tab.
            set { _showWelcomeTab = value; ShowTab(tabWelcome, value, 0); }
        }

        public bool ShowStatusTab
        {
            get { return _showStatusTab; }
            // The status tab goes at index 1 behind a shown welcome tab, or at 0 when the welcome
            // tab is hidden.
            set { _showStatusTab = value; ShowTab(tabStatus, value, _showWelcomeTab ? 1 : 0); }
        }

        /// <summary>
        /// Older PMUs have the large graphic screen and their own keys; newer ones the rack's text screen.
        /// </summary>
        public bool UseOldScreenPanel
        {
            get { return _useOldScreenPanel; }
            set
            {
                _useOldScreenPanel = value;
                // The chained assignment gives lcdScreen and oldKeyboardPanel the same visibility,
                // and newLcdPanel gets the opposite, so exactly one screen layout is visible.
                lcdScreen.Visible = oldKeyboardPanel.Visible = value;
                newLcdPanel.Visible = !value;
            }
        }

        /// <summary>
        /// Removes the page when show is false; otherwise inserts it only if absent, so repeated
        /// calls never add it twice.
        /// </summary>
        private void ShowTab(TabPage tab, bool show, int index)
        {
            if (!show)
                cfgTabs.TabPages.Remove(tab);
            else if (!cfgTabs.TabPages.Contains(tab))
                cfgTabs.TabPages.Insert(Math.Min(index, cfgTabs.TabPages.Count), tab);
        }

        /// <summary>
        /// Only writes at Info level while VerboseLogging is true; otherwise the message is
        /// dropped.
        /// </summary>
        private void LogMsg(string message)
        {
            if (VerboseLogging)
                Log.Info(message);
        }

        /// <summary>
        /// From here down are the designer controls; the constructor's arrays and handlers refer to
        /// them after InitializeComponent has run.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// ShowTab inserts and removes the welcome and status pages here, and its
        /// SelectedIndexChanged is hooked to CfgTabs_SelectedIndexChanged.
        /// </summary>
        private System.Windows.Forms.TabControl cfgTabs;
        private System.Windows.Forms.TabPage tabWelcome;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.Label label78;
        private System.Windows.Forms.Label label76;
        private System.Windows.Forms.TabPage tabStatus;
        private ZedGraph.ZedGraphControl zedGraph;
        /// <summary>
        /// Shown only while UseOldScreenPanel is false.
        /// </summary>
        private System.Windows.Forms.GroupBox newLcdPanel;
        private System.Windows.Forms.Label rackLcd;
        /// <summary>
        /// The six rackbtn buttons carry the key Tags set in the constructor.
        /// </summary>
        private System.Windows.Forms.Button rackbtnRight;
        private System.Windows.Forms.Button rackbtnEsc;
        private System.Windows.Forms.Button rackbtnDown;
        private System.Windows.Forms.Button rackbtnEnt;
        private System.Windows.Forms.Button rackbtnLeft;
        private System.Windows.Forms.Button rackbtnUp;
        private System.Windows.Forms.GroupBox grpMeasurements;
        private System.Windows.Forms.Button btnActivateAdmin;
        private System.Windows.Forms.Button btnPmuLogEnable;
        private System.Windows.Forms.Label lblIzero;
        private System.Windows.Forms.Label lblI3;
        private System.Windows.Forms.Label lblUzero;
        private Obtarel.WinForms.Controls.VectorDiagram vectorDiagram;
        private System.Windows.Forms.Label lblU3;
        private System.Windows.Forms.Label label86;
        private System.Windows.Forms.Label label71;
        private System.Windows.Forms.Label label85;
        private System.Windows.Forms.Label label65;
        private System.Windows.Forms.Label lblQ;
        private System.Windows.Forms.Label lblIneg;
        private System.Windows.Forms.Label lblI2;
        private System.Windows.Forms.Label lblUneg;
        private System.Windows.Forms.Label lblU2;
        private System.Windows.Forms.Label label75;
        private System.Windows.Forms.Label label82;
        private System.Windows.Forms.Label label69;
        private System.Windows.Forms.Label label81;
        private System.Windows.Forms.Label label63;
        private System.Windows.Forms.Label lblFreq;
        private System.Windows.Forms.Label label64;
        private System.Windows.Forms.Label lblP;
        private System.Windows.Forms.Label label73;
        private System.Windows.Forms.Label lblIpos;
        private System.Windows.Forms.Label lblI1;
        private System.Windows.Forms.Label label79;
        private System.Windows.Forms.Label label67;
        private System.Windows.Forms.Label lblUpos;
        private System.Windows.Forms.Label label77;
        private System.Windows.Forms.Label lblSync;
        private System.Windows.Forms.Label lblUtc;
        private System.Windows.Forms.Label lblU1;
        private System.Windows.Forms.Label label66;
        private System.Windows.Forms.Label label62;
        private System.Windows.Forms.Label label61;
        private System.Windows.Forms.Panel panelAvgCounts;
        private System.Windows.Forms.Label label72;
        private System.Windows.Forms.Label label93;
        private System.Windows.Forms.Label label68;
        private System.Windows.Forms.Label label87;
        private System.Windows.Forms.Label lblINavg;
        private System.Windows.Forms.Label label84;
        private System.Windows.Forms.Label lblUNavg;
        private System.Windows.Forms.Label label74;
        private System.Windows.Forms.Label lblI3avg;
        private System.Windows.Forms.Label label80;
        private System.Windows.Forms.Label lblU3avg;
        private System.Windows.Forms.Label label89;
        private System.Windows.Forms.Label lblI2avg;
        private System.Windows.Forms.Label label83;
        private System.Windows.Forms.Label lblU2avg;
        private System.Windows.Forms.Label lblU1avg;
        private System.Windows.Forms.Label lblI1avg;
        private System.Windows.Forms.TabPage tabLcdScreen;
        /// <summary>
        /// Its direct Button children share Buttons_MouseDown, and its visibility follows
        /// UseOldScreenPanel.
        /// </summary>
        private System.Windows.Forms.Panel oldKeyboardPanel;
        private System.Windows.Forms.Button btnFoto;
        private System.Windows.Forms.Label lblLastTimeRefreshed;
        private System.Windows.Forms.Label label9;
        /// <summary>
        /// Visible together with oldKeyboardPanel whenever UseOldScreenPanel is true.
        /// </summary>
        private Obtarel.Pmu.ManagementConsole.Controls.Lcd lcdScreen;
        private System.Windows.Forms.Button btnLE;
        private System.Windows.Forms.Button btnRI;
        private System.Windows.Forms.Button btnDN;
        private System.Windows.Forms.Button btnENT;
        private System.Windows.Forms.Button btnUP;
        private System.Windows.Forms.Button btnMENU;
        private System.Windows.Forms.Button btnF1;
        private System.Windows.Forms.Button btnF2;
        private System.Windows.Forms.Button btnF3;
        private System.Windows.Forms.Button btnF4;
        private System.Windows.Forms.Button btnESC;
        private System.Windows.Forms.Button btnOFF;
        private System.Windows.Forms.Button btnF5;
        private System.Windows.Forms.Button btnF6;
        private System.Windows.Forms.Button btnF7;
        private System.Windows.Forms.Button btnLight;
        private System.Windows.Forms.TabPage tabC37Cfg;
        private System.Windows.Forms.Panel cfgC37Panel;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.GroupBox grpLinkA;
        /// <summary>
        /// The four link panels are kept in _linkCfgPanels in A to D order.
        /// </summary>
        private Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg linkAcfg;
        private System.Windows.Forms.GroupBox grpLinkB;
        private Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg linkBcfg;
        private System.Windows.Forms.GroupBox grpLinkC;
        private Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg linkCcfg;
        private System.Windows.Forms.GroupBox grpLinkD;
        private Obtarel.Pmu.ManagementConsole.Controls.C37118LinkCfg linkDcfg;
        private System.Windows.Forms.GroupBox grpEth;
        /// <summary>
        /// Its TextChanged raises TbMac_TextChanged.
        /// </summary>
        private System.Windows.Forms.MaskedTextBox tbMac;
        private System.Windows.Forms.Label label39;
        private System.Windows.Forms.ComboBox cbEthMedium;
        private System.Windows.Forms.ComboBox cbDHCP;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox tbDeviceIP;
        private System.Windows.Forms.TextBox tbDeviceSubnet;
        private System.Windows.Forms.TextBox tbDeviceGateway;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TabPage tabAlvedexCfg;
        private System.Windows.Forms.Panel cfgAlvedexPanel;
        private System.Windows.Forms.GroupBox grpSerial;
        private System.Windows.Forms.MaskedTextBox tbSerialNo;
        private System.Windows.Forms.Label label50;
        private System.Windows.Forms.GroupBox grpWam;
        private System.Windows.Forms.NumericUpDown tbWamPmuId;
        private System.Windows.Forms.NumericUpDown tbWamEthPort;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.NumericUpDown tbWamGprsPort;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox tbWamPdcIp;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.GroupBox grpGprs;
        private System.Windows.Forms.ComboBox cbWamLinkType;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.ComboBox cbMobileTechType;
        private System.Windows.Forms.Label label70;
        private System.Windows.Forms.MaskedTextBox tbPin;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox tbUsername;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox tbApn;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TabPage tabMeasSetup;
        private System.Windows.Forms.Panel cfgMeasSetupPanel;
        private System.Windows.Forms.GroupBox grpMeasSetupFreq;
        private System.Windows.Forms.ComboBox cbFreqGrid;
        private System.Windows.Forms.Label label46;
        private System.Windows.Forms.ComboBox cbFreqCalcAlgorithm;
        private System.Windows.Forms.Label label44;
        private System.Windows.Forms.ComboBox cbFreqSyncChannel;
        private System.Windows.Forms.Label label43;
        private System.Windows.Forms.GroupBox grpMeasSetupCurrent;
        private System.Windows.Forms.CheckBox cbSplitCore;
        private System.Windows.Forms.NumericUpDown tbCTprimary;
        private System.Windows.Forms.ComboBox cbCTsecondary;
        private System.Windows.Forms.ComboBox cbCTunits;
        private System.Windows.Forms.ComboBox cbIRange;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Label label47;
        private System.Windows.Forms.Label label49;
        private System.Windows.Forms.GroupBox grpMeasSetupVoltage;
        /// <summary>
        /// Selecting 3-wire here reloads cbUrange with the 3-wire ranges, and any other choice
        /// reloads it with the 4-wire ranges.
        /// </summary>
        private System.Windows.Forms.ComboBox cbUwiring;
        private System.Windows.Forms.Label label45;
        /// <summary>
        /// Toggling this calls ConfigureNominalVoltageBox(false).
        /// </summary>
        private System.Windows.Forms.CheckBox cbVTenabled;
        private System.Windows.Forms.NumericUpDown tbUnominal;
        private System.Windows.Forms.NumericUpDown tbVTprimary;
        private System.Windows.Forms.NumericUpDown tbVTsecondary;
        private System.Windows.Forms.ComboBox cbVTunits;
        /// <summary>
        /// Its list is replaced whenever cbUwiring changes, and each selection change calls
        /// ConfigureNominalVoltageBox.
        /// </summary>
        private System.Windows.Forms.ComboBox cbUrange;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.Label lblRangeType;
        private System.Windows.Forms.Label label41;
        private System.Windows.Forms.Label label33;
        private System.Windows.Forms.Label lblVTunit;
        private System.Windows.Forms.Label label38;
        private System.Windows.Forms.Label label40;
        private System.Windows.Forms.Label lblVinputRange;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.TabPage tabRewiring;
        private System.Windows.Forms.Button btnReset;
        private System.Windows.Forms.Label lblRewiringExplain;
        private System.Windows.Forms.GroupBox grpRewireCurrent;
        /// <summary>
        /// The invert and rewire combos below are collected into _invertCombos and _rewireCombos,
        /// and each one raises OnRewiringChanged.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbInvertI4;
        private System.Windows.Forms.ComboBox cmbInvertI3;
        private System.Windows.Forms.ComboBox cmbInvertI2;
        private System.Windows.Forms.ComboBox cmbInvertI1;
        private System.Windows.Forms.ComboBox cmbRewireI4src;
        private System.Windows.Forms.ComboBox cmbRewireI3src;
        private System.Windows.Forms.ComboBox cmbRewireI2src;
        private System.Windows.Forms.ComboBox cmbRewireI1src;
        private System.Windows.Forms.Label label53;
        private System.Windows.Forms.Label label54;
        private System.Windows.Forms.Label label55;
        private System.Windows.Forms.Label label56;
        private System.Windows.Forms.Label label57;
        private System.Windows.Forms.Label label58;
        private System.Windows.Forms.Label label59;
        private System.Windows.Forms.Label label60;
        private System.Windows.Forms.GroupBox grpRewireVoltage;
        private System.Windows.Forms.ComboBox cmbInvertU4;
        private System.Windows.Forms.ComboBox cmbInvertU3;
        private System.Windows.Forms.ComboBox cmbInvertU2;
        private System.Windows.Forms.ComboBox cmbInvertU1;
        private System.Windows.Forms.ComboBox cmbRewireU4src;
        private System.Windows.Forms.ComboBox cmbRewireU3src;
        private System.Windows.Forms.ComboBox cmbRewireU2src;
        private System.Windows.Forms.ComboBox cmbRewireU1src;
        private System.Windows.Forms.Label label52;
        private System.Windows.Forms.Label label31;
        private System.Windows.Forms.Label label29;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label32;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.TabPage tabDigitals;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupDigInputs;
        private System.Windows.Forms.Label di4_1;
        private System.Windows.Forms.Label di3_1;
        private System.Windows.Forms.Label di2_1;
        private System.Windows.Forms.Label di1_1;
        private System.Windows.Forms.Label di4_0;
        private System.Windows.Forms.Label di3_0;
        private System.Windows.Forms.Label di2_0;
        private System.Windows.Forms.Label di1_0;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.GroupBox groupDigOutputs;
        /// <summary>
        /// Each do label here raises DO_Click.
        /// </summary>
        private System.Windows.Forms.Label do4_1;
        private System.Windows.Forms.Label do3_1;
        private System.Windows.Forms.Label do2_1;
        private System.Windows.Forms.Label do1_1;
        private System.Windows.Forms.Label do4_0;
        private System.Windows.Forms.Label do3_0;
        private System.Windows.Forms.Label do2_0;
        private System.Windows.Forms.Label do1_0;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox grpDigitals;
        /// <summary>
        /// cbDig1 to cbDig4 are filled from the same digital option list.
        /// </summary>
        private System.Windows.Forms.ComboBox cbDig4;
        private System.Windows.Forms.Label label51;
        private System.Windows.Forms.ComboBox cbDig3;
        private System.Windows.Forms.Label label48;
        private System.Windows.Forms.ComboBox cbDig2;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.ComboBox cbDig1;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.TabPage tabLogs;
        /// <summary>
        /// Read by the log appender on each write to decide whether to scroll.
        /// </summary>
        private System.Windows.Forms.CheckBox cbAutoScroll;
        /// <summary>
        /// The appender writes into this box only outside design mode.
        /// </summary>
        private Obtarel.WinForms.Controls.RichTextBoxFast tbUserLog;
        private System.Windows.Forms.Button btnEnableLogging;
        private System.Windows.Forms.ToolTip tooltip;
    }
}
