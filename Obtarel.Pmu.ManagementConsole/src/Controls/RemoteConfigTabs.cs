/*
 * Colours log lines, draws one-period waveforms of eight sample channels into two stacked ZedGraph
 * panes with per-channel averages, keeps the MAC, rewiring, C37.118 and voltage-transformer inputs
 * consistent, and writes a received DeviceConfig into the form. Calls that may come from other
 * threads (DisplaySamples, SetKeyboardEnabled, SetInputsConfirmed, WriteToGui) are first moved
 * onto the UI thread. Enabling happens in two passes: SetCfgEnabled switches the ordinary group
 * boxes, then UpdateControlVisibility treats grpLinkA.Enabled as the master switch and combines it
 * with feature flags for the gated groups. Button and label handlers turn user clicks into the
 * DigitalOutputClicked, PmuKeyClicked and RackKeyClicked events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;
using log4net.Core;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Messages;
using Obtarel.WinForms;
using Obtarel.WinForms.Extensions;
using Obtarel.WinForms.Forms;
using ZedGraph;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    public partial class RemoteConfigTabs : UserControl
    {
        /// <summary>
        /// Returns a (foreground, background) colour pair for a log line, or null to keep the
        /// default colours. The checks run in order and the first match wins, so a line containing
        /// both "Received CFG:" and "bytes" is shown in blue rather than slate blue.
        /// </summary>
        private Tuple<Color, Color>? FormatLogs(LoggingEvent evt, string msg)
        {
            // Device log lines at Info or below are black on grey; any higher level, such as Warn
            // or Error, turns red.
            if (msg.StartsWith("PMULOG"))
                return evt.Level <= Level.Info  ? Tuple.Create(Color.Black, Color.LightGray) : Tuple.Create(Color.Red, Color.LightGray);

            //PMU sends back the config:
            if (msg.Contains("Received CFG:") || msg.Contains("Config:"))
            {
                return Tuple.Create(Color.DarkBlue, Color.LightBlue);
            }
            //PMU config is serialized:
            if (msg.Contains("Serializing config:"))
            {
                return Tuple.Create(Color.DarkGreen, Color.LightGreen);
            }
            
            //Incoming messages:
            if (msg.Contains("Received") && msg.Contains("bytes"))
                return Tuple.Create(Color.DarkSlateBlue, Color.White);

            //Outgoing messages:
            if (msg.Contains("Sent") && msg.Contains("bytes"))
                return Tuple.Create(Color.SlateGray, Color.White);
            if (msg.StartsWith("TX: "))
            {
                return Tuple.Create(Color.DarkGray, Color.White);
            }
            return null;
            
        }

        /// <summary>
        /// CfgTabs_SelectedIndexChanged keeps this in step with the selected tab, so it is true
        /// only while tabLcdScreen is shown.
        /// </summary>
        public bool LcdScreenIsActive { get; private set; }

        private void CfgTabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            LcdScreenIsActive = cfgTabs.SelectedTab == tabLcdScreen;
        }

        /// <summary>
        /// Prepares the waveform chart. It adds panes until there are at least two, then clears
        /// each pane's curves and sets its title. Pane 0 is titled for voltage and every later pane
        /// for current, which matches the pane indices that DisplaySamples writes to.
        /// </summary>
        private void ConfigureZedGraph()
        {
            ApplyGraphSettings(zedGraph);

            // Only newly added panes get auto-scaled Y axes here; panes that already exist keep
            // their axis settings.
            while (zedGraph.MasterPane.PaneList.Count < 2)
            {
                var pane = new GraphPane();
                zedGraph.MasterPane.PaneList.Add(pane);

                ApplyPaneSettings(pane, "1 period waveform");
                var yAxis = pane.YAxis;
                yAxis.Title.FontSpec = _fontSpec;
                yAxis.Scale.FontSpec = _fontSpec;
                yAxis.Scale.MaxAuto = true;
                yAxis.Scale.MinAuto = true;
                yAxis.Scale.MajorStepAuto = true;
                yAxis.Scale.MinorStepAuto = true;
                yAxis.MajorGrid.IsVisible = true;
            }
            for (var i = 0; i < zedGraph.MasterPane.PaneList.Count; i++)
            {
                var pane = zedGraph.MasterPane.PaneList[i];
                string title = i == 0 ? "Voltage channels" : "Current channels";
                ApplyPaneSettings(pane, "1 period waveform");
                pane.CurveList.Clear();
                pane.Title.Text = title;
            }
            // SetLayout needs a Graphics object from the control to measure the panes;
            // SingleColumn stacks them vertically.
            using (Graphics g = zedGraph.CreateGraphics())
            {
                zedGraph.MasterPane.SetLayout(g, PaneLayout.SingleColumn);
            }
            zedGraph.Invalidate();
        }

        /// <summary>
        /// Maps a channel index to its axis label: 0–2 give U1–U3, 3 gives UN, 4–6 give I1–I3 and 7
        /// gives IN. For example, 5 falls through to the last branch and yields "I2 [A]" (5 − 3 =
        /// 2).
        /// </summary>
        private string GetTitleFor(int idx)
        {
            if (idx == 3)
                return "UN [V]";
            if (idx == 7)
                return "IN [A]";
            return idx < 4 ? String.Format("U{0} [V]", idx + 1) : String.Format("I{0} [A]", idx - 3);
        }

        /// <summary>
        /// Redraws both panes from one capture. Channels 0–3 go to the voltage pane and channels 4
        /// and above go to the current pane, and the eight average labels are read from channels
        /// 0–7. This requires at least eight channels and two panes, as set up by
        /// ConfigureZedGraph. Called off the UI thread, it reposts itself with BeginInvoke and
        /// returns at once.
        /// </summary>
        public void DisplaySamples(long startTime, WfPeekChannel[] channels)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<long, WfPeekChannel[]>(DisplaySamples), startTime, channels);
                return;
            }

            // Old curves are cleared first, so each call shows only the latest capture.
            for (int i = 0; i < zedGraph.MasterPane.PaneList.Count; i++)
            {
                var pane = zedGraph.MasterPane.PaneList[i];
                string title = i == 0 ? "Voltage channels" : "Current channels";
                pane.CurveList.Clear();
                pane.YAxis.Title.Text = title;
            }
            SetAvg(lblU1avg, channels[0]);
            SetAvg(lblU2avg, channels[1]);
            SetAvg(lblU3avg, channels[2]);
            SetAvg(lblUNavg, channels[3]);

            SetAvg(lblI1avg, channels[4]);
            SetAvg(lblI2avg, channels[5]);
            SetAvg(lblI3avg, channels[6]);
            SetAvg(lblINavg, channels[7]);

            for (var i = 0; i < channels.Length; i++)
            {
                WfPeekChannel chan = channels[i];
                string title = GetTitleFor(i);
                int paneIdx = i < 4 ? 0 : 1;
                GraphPane pane = zedGraph.MasterPane.PaneList[paneIdx];

                // Every channel sets the same start time, so the repeated assignment leaves a
                // single value.
                pane.XAxis.Title.Text = "Start time {0:dd-MMM-yy HH:mm:ss}".FormatWith(startTime.ToDateTimeUtc());

                // Only the sample values are kept, as Y. The X values are built separately and
                // start at 1, not at the point list's zero-based index.
                var points = GetPoints(chan.Data).GetPoints().Select(p => p.Y).ToArray();

                var range = Enumerable.Range(1, chan.Data.Length).Select(i1 => (double) i1).ToArray();

                var line = new LineItem(title, range, points, _chartColors[i], GetSymbol(i), 3f)
                {
                    YAxisIndex = 0
                };
                pane.CurveList.Add(line);

                pane.AxisChange();

                // After AxisChange has auto-scaled the pane, X is pinned from 0 to the last index
                // plus a half, rounded. Math.Round uses banker's rounding: 64 samples give 64.5 →
                // 64, and 65 samples give 65.5 → 66.
                var lcl = range.Last();
                pane.XAxis.Scale.Min = 0;
                double r = lcl + 0.5;
                pane.XAxis.Scale.Max = Math.Round(r, 0);

            }
            // Refresh repaints the chart immediately, once all curves have been added.
            zedGraph.Refresh();
        }

        /// <summary>
        /// Shows the mean of a channel's raw samples with one decimal. A magnitude above 700 turns
        /// the label red, so −712.3 is red and 650.0 is black. Average throws on an empty sample
        /// array.
        /// </summary>
        private void SetAvg(System.Windows.Forms.Label label, WfPeekChannel chan)
        {
            double avg = chan.Data.Select(x => (double) x).Average();
            label.Text = avg.ToString("0.0");
            label.ForeColor = Math.Abs(avg) > 700 ? Color.Red : Color.Black;
        }

        /// <summary>
        /// Channels at the same position in each pane share a symbol: 0 and 4 are circles, 1 and 5
        /// are squares, and so on. A negative index gives a negative remainder and reaches the
        /// throw.
        /// </summary>
        private SymbolType GetSymbol(int i)
        {
            switch (i%4)
            {
                case 0:
                    return SymbolType.Circle;
                case 1:
                    return SymbolType.Square;
                case 2:
                    return SymbolType.Triangle;
                case 3:
                    return SymbolType.Star;
                default:
                    throw new ArgumentException("i");
            }
        }

        private SeriesPointList GetPoints(short[] data)
        {
            return new SeriesPointList(data);
        }

        /// <summary>
        /// Resets a pane to the common look: no curves, font and pen sizes fixed regardless of pane
        /// size, small margins, an X axis titled by sample index, and automatic min and max on
        /// every Y axis.
        /// </summary>
        private static void ApplyPaneSettings(GraphPane pane, string title)
        {
            pane.CurveList.Clear();
            pane.IsFontsScaled = false;
            pane.IsPenWidthScaled = false;
            pane.Margin.All = 3;
            var font = _fontSpec;
            font.Border.IsVisible = false;
            pane.Legend.FontSpec = font;
            pane.TitleGap = 0.1f;
            pane.Title.Text = title;
            pane.Title.FontSpec = font;
            pane.XAxis.Title.Text = "Sample idx";
            pane.XAxis.Title.FontSpec = font;
            pane.XAxis.AxisGap = 0f;
            pane.XAxis.Scale.FontSpec = font;
            pane.XAxis.Scale.Format = "0.0";
            pane.XAxis.MajorGrid.IsVisible = true;

            foreach (var yAxis in pane.YAxisList)
            {
                yAxis.Title.FontSpec = font;
                yAxis.Scale.FontSpec = font;
                yAxis.Scale.MaxAuto = true;
                yAxis.Scale.MinAuto = true;
            }
            pane.Chart.Fill = new Fill(Color.White);
        }

        /// <summary>
        /// Blocks panning and zooming in both directions and shows the chart when the status tab is
        /// enabled.
        /// </summary>
        private void ApplyGraphSettings(ZedGraphControl zedGraph)
        {
            if (ShowStatusTab && !zedGraph.Visible)
                zedGraph.Visible = true;
            zedGraph.IsShowHScrollBar = false;
            zedGraph.IsAutoScrollRange = true;
            zedGraph.IsEnableHPan = false;
            zedGraph.IsEnableHZoom = false;
            zedGraph.IsEnableVPan = false;
            zedGraph.IsEnableVZoom = false;
            zedGraph.IsAntiAlias = true;
            zedGraph.IsShowPointValues = false;
            zedGraph.PointValueEvent += ZedGraph_PointValueEvent;
        }

        string ZedGraph_PointValueEvent(ZedGraphControl sender, GraphPane pane, CurveItem curve, int iPt)
        {
            return "---";
        }

        /// <summary>
        /// Rack keys carry their name and flag in Tag, which OnRackKeyClicked reads.
        /// </summary>
        private void RackButtons_MouseDown(object sender, MouseEventArgs e)
        {
            var btn = sender as Button;
            OnRackKeyClicked(btn);
        }

        /// <summary>
        /// Loads the LCD font from an embedded resource and applies it to rackLcd. It does nothing
        /// in the designer. If the collection has no font family, First throws, and the error is
        /// shown and logged.
        /// </summary>
        private void LoadLcdFont()
        {
            if (this.IsInDesignMode()) return;
            _fontLoader = new ResxFontLoader();
            _fontLoader.RegisterFont(typeof(RemoteConfigTabs).Assembly, "Obtarel.Pmu.ManagementConsole.Resources.lcdfont.ttf");

            try
            {
                // Note: it is important to explicitly tell .NET GDI+ to use compatible text rendering engine
                var fontFamily = _fontLoader.FontCollection.Families.First();
                rackLcd.UseCompatibleTextRendering = true;
                rackLcd.Font = new Font(fontFamily, 20);
                rackLcd.Text = "";
            }
            catch (Exception ex)
            {
                ErrorMessageForm.Show("Error while setting font", ex.Message, ex.ToString());
                Log.Error(ex);
            }
        }

        private void SetDefaultRewiring()
        {
            // Set input mapping back to defaults (U1 <- U1, U2 <- U2,...):
            for (int i = 0; i < _rewireCombos.Length; i++)
            {
                // i % 4 maps both the voltage rows (0–3) and the current rows (4–7) to their own
                // phase, so row 5 selects index 1 (I2). Invert index 0 means not inverted.
                _rewireCombos[i].SelectedIndex = i%4;
                _invertCombos[i].SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Rebuilds the rewiring explanation from every row whenever a combo changes. sb stays null
        /// while all rows are at their defaults, which selects the green "no rewiring" text. For
        /// example, row 1 with source index 2 and invert chosen yields " - voltage input 'U3' will
        /// be inverted, and then reported as 'U2'".
        /// </summary>
        private void OnRewiringChanged(object sender, EventArgs e)
        {
            if (!EnableRewiring) return;

            StringBuilder sb = null;

            for (int i = 0; i < _rewireCombos.Length; i++)
            {
                int selected = _rewireCombos[i].SelectedIndex;
                bool inverted = _invertCombos[i].SelectedIndex == 1;
                //if there is a difference between default and current state:
                if (selected != i%4 || inverted)
                {
                    // A newline is added only between entries, so the text never ends with a line
                    // break.
                    if (sb == null)
                        sb = new StringBuilder();
                    else
                        sb.Append(Environment.NewLine);

                    string type = i < 4 ? "U" : "I";
                    string phaseType = i < 4 ? "voltage" : "current";
                    string destChan = type + (i%4 + 1);
                    string srcChan = type + (selected%4 + 1);

                    sb.Append(String.Format(" - {0} input '{1}' will be ", phaseType, srcChan));
                    if (inverted)
                        sb.Append("inverted, and then ");
                    sb.Append(String.Format("reported as '{0}'", destChan));
                }
            }

            if (sb == null)
            {
                lblRewiringExplain.Text = "No rewiring has been applied (default).";
                lblRewiringExplain.ForeColor = Color.DarkGreen;
            }
            else
            {
                lblRewiringExplain.Text = "Inputs will be rewired as follows:" + Environment.NewLine + sb;
                lblRewiringExplain.ForeColor = Color.DarkRed;
            }
        }

        /// <summary>
        /// Enables the other inputs in the combo's parent according to the connection type. With
        /// None, all of them are disabled; otherwise all except the destination-IP fields are
        /// enabled. Destination-IP fields, matched by a name ending in "destip" in any letter case,
        /// are enabled only when IsDataUdp is true for the type.
        /// </summary>
        private void C37EnableInputs(ComboBox c37typeCombo)
        {
            var connType = (C37118ConnType) c37typeCombo.SelectedValue;
            var enableAll = connType != C37118ConnType.None;

            var others = c37typeCombo.Parent.Controls.Cast<Control>().Where(c => (c is ComboBox || c is TextBox || c is NumericUpDown) && c != c37typeCombo).ToList();
            EnableInputs(enableAll, others.Where(c => !c.Name.ToLowerInvariant().EndsWith("destip")));

            var enableDestIp = connType.IsDataUdp();
            EnableInputs(enableDestIp, others.Where(c => c.Name.ToLowerInvariant().EndsWith("destip")));
        }

        /// <summary>
        /// Decodes the output from the label's name: the third character minus '1' gives a
        /// zero-based output number, and the fifth minus '0' gives the target state. A name whose
        /// third and fifth characters are '2' and '1' yields output 1, state 1.
        /// </summary>
        private void DO_Click(object sender, EventArgs e)
        {
            var label = sender as System.Windows.Forms.Label;

            var digNum = label.Name[2] - 49; // '1' is 49...
            var digState = label.Name[4] - 48; // '0' is 48.

            label.BackColor = Color.Yellow;

            OnDigitalOutputClicked(digNum, digState);
        }

        private void Buttons_MouseDown(object sender, MouseEventArgs e)
        {
            var btn = sender as Button;
            OnPmuKeyClicked(btn.Text);
        }

        public event Action<int, int> DigitalOutputClicked;

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot produce a null invocation.
        /// </summary>
        protected virtual void OnDigitalOutputClicked(int doNumber, int targetState)
        {
            var handler = DigitalOutputClicked;
            handler?.Invoke(doNumber, targetState);
        }

        public event Action<string, ushort> PmuKeyClicked;

        /// <summary>
        /// Converts the button caption to its key flag and raises PmuKeyClicked with both values.
        /// </summary>
        protected virtual void OnPmuKeyClicked(string button)
        {
            var flag = Keyboard.GetFlagByButtonText(button);
            var handler = PmuKeyClicked;
            handler?.Invoke(button, flag);
        }

        public event Action<string, ushort> RackKeyClicked;

        /// <summary>
        /// Expects btn.Tag to hold a Tuple&lt;string, ushort&gt;; any other Tag makes the cast
        /// throw.
        /// </summary>
        protected virtual void OnRackKeyClicked(Button btn)
        {
            var tag = (System.Tuple<string, ushort>) btn.Tag;
            var handler = RackKeyClicked;
            handler?.Invoke(tag.Item1, tag.Item2);
        }

        /// <summary>
        /// Enables or disables the configuration group boxes of the whole control. When called from
        /// another thread, it waits for the UI thread to do the work.
        /// </summary>
        public void SetKeyboardEnabled(bool enabled)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool>(SetKeyboardEnabled), enabled);
                return;
            }

            SetCfgEnabled(this, enabled);
        }

        /// <summary>
        /// Forces the MAC text to upper-case hex: every non-hex character becomes '0' and
        /// lower-case letters are upper-cased. Assigning Text fires this handler again, but the
        /// second pass finds nothing to fix, so it stops there.
        /// </summary>
        private void TbMac_TextChanged(object sender, EventArgs e)
        {
            // The Mac address only gets hex chars:
            if (tbMac.Text.Any(x => !x.IsHexDigit()) || tbMac.Text.Any(x => x.IsLowercase()))
            {
                tbMac.Focus();
                int? firstInvalidIdx = null;
                var sb = new StringBuilder(tbMac.Text);
                for (int i = 0; i < sb.Length; i++)
                {
                    if (!sb[i].IsHexDigit())
                    {
                        sb[i] = '0';
                        firstInvalidIdx = firstInvalidIdx ?? i;
                    }
                    else if (sb[i].IsLowercase())
                    {
                        sb[i] = char.ToUpper(sb[i]);
                        firstInvalidIdx = firstInvalidIdx ?? i;
                    }
                }
                tbMac.Text = sb.ToString();

                if (firstInvalidIdx != null)
                {
                    var idx = firstInvalidIdx.Value;
                    // The caret moves after the first changed character, shifted by one for each
                    // complete pair before it: index 3 gives 3 + 1 + 1 = 5. BeginInvoke delays the
                    // move until the text change has been processed.
                    idx += (idx / 2) + 1;
                    BeginInvoke(new Action(() => { tbMac.SelectionStart = idx; }));
                }
            }
        }

        /// <summary>
        /// Keeps the nominal voltage and VT inputs consistent. Empty selections fall back to
        /// Delta_ln and BNC_200V. A VT can be used only with the Univ_RJ45 range. Without a VT,
        /// Unominal follows the range default; with one, Unominal is copied from the VT primary.
        /// </summary>
        private void ConfigureNominalVoltageBox(bool recalculateUnom = true)
        {
            var cfg = cbUwiring.SelectedValue != null ? (WiringConfig) cbUwiring.SelectedValue : WiringConfig.Delta_ln;
            var ur = cbUrange.SelectedValue != null ? (URange) cbUrange.SelectedValue : URange.BNC_200V;

            lblRangeType.Text = cfg == WiringConfig.Delta_ln ? "L-L" : "L-N";
            lblVinputRange.Text = "Input range (" + lblRangeType.Text + "):";

            cbVTenabled.Enabled = ur == URange.Univ_RJ45;

            var useVT = cbVTenabled.Checked && ur == URange.Univ_RJ45;
            tbVTprimary.Enabled = tbVTsecondary.Enabled = cbVTunits.Enabled = useVT;
            cbUrange.Enabled = tbUnominal.Enabled = !useVT;
            if (!useVT)
            {
                // No VT => set Unominal according to the range
                var defaultUnom = _deviceConfig.GetDefaultUnom(cfg, ur);
                // Unominal is reset to the default when recalculation is requested; otherwise it
                // is changed only if it exceeds the default, so a smaller user value is kept when
                // recalculateUnom is false.
                if (recalculateUnom || tbUnominal.Value > defaultUnom)
                {
                    Log.Warn(string.Format("VT primary was limited from {0} to {1}", tbUnominal.Value, defaultUnom));
                    tbUnominal.Value = defaultUnom;
                }
                lblVTunit.Text = "V";
            }
            else
            {
                var primary = tbVTprimary.Value;
                var multiplier = ((UnitsConfig) cbVTunits.SelectedValue) == UnitsConfig.kPrimary ? 1000 : 1;
                // The primary, scaled to volts by 1000 for kPrimary, may not be lower than the
                // secondary. For example, primary 0.1 in kPrimary with secondary 110 gives 100 <
                // 110, so the primary becomes 110 / 1000 = 0.11.
                if (primary*multiplier < tbVTsecondary.Value)
                {
                    Log.Warn(string.Format("VT primary was limited from {0} to {1}", tbVTprimary.Value, tbVTsecondary.Value/multiplier));
                    tbVTprimary.Value = tbVTsecondary.Value/multiplier;
                }
                tbUnominal.Value = tbVTprimary.Value;
                // The unit label shows the chosen unit's name, or V when nothing is selected.
                lblVTunit.Text = cbVTunits.SelectedItem != null ? ((NameValuePair) cbVTunits.SelectedItem).Name : "V";
            }
        }

        /// <summary>
        /// Replaces the combo's items, then selects the first item, or the previous index when
        /// preserveSelectedIdx is set.
        /// </summary>
        private void ComboConfig(ComboBox combo, IIndexable<NameValuePair> values, bool preserveSelectedIdx = false)
        {
            var idx = preserveSelectedIdx ? combo.SelectedIndex : 0;
            combo.DataSource = values.ToArray();
            combo.SelectedIndex = idx;
        }

        public void SetInputsConfirmed(bool confirmed)
        {
            SetInputsConfirmed(cfgTabs, confirmed);
        }

        /// <summary>
        /// Colours every text box under panel except the user log: mint cream when confirmed, light
        /// salmon when not.
        /// </summary>
        private void SetInputsConfirmed(Control panel, bool confirmed)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<Control, bool>(SetInputsConfirmed), panel, confirmed);
                return;
            }

            SetInputBoxColor(panel, confirmed ? Color.MintCream : Color.LightSalmon);
        }

        /// <summary>
        /// Switches every group box under panel except the feature-gated ones.
        /// UpdateControlVisibility then sets those, and it must run last because it reads
        /// grpLinkA.Enabled, which the pass above has just set.
        /// </summary>
        private void SetCfgEnabled(Control panel, bool enabled)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<Control, bool>(SetCfgEnabled), enabled);
                return;
            }

            EnableInputs(enabled, panel.DescendantsOfType<GroupBox>().Where(g => g != grpGprs && g != grpWam && g != grpSerial && g != grpRewireVoltage && g != grpRewireCurrent && g != grpDigitals && g != groupDigOutputs && g != groupDigInputs));

            //Hack: reset toggled checkbox so that when control panel is locked, it is reset:
            cbSplitCore.Enabled = false;
            cbSplitCore.Checked = false;

            UpdateControlVisibility();
        }

        /// <summary>
        /// grpLinkA.Enabled acts as the master switch: each gated control is enabled only when it
        /// is on and the matching feature flag is set. tbWamPdcIp is disabled when link-type choice
        /// is enabled and Ethernet is selected; an empty selection counts as Ppp.
        /// </summary>
        public void UpdateControlVisibility()
        {
            var labCfgEnabled = grpLinkA.Enabled;

            grpGprs.Enabled = labCfgEnabled && EnableGPRSSettings;
            grpWam.Enabled = labCfgEnabled && EnableAlvedexSettings;
            grpSerial.Enabled = labCfgEnabled && EnableAlvedexSettings;
            grpRewireCurrent.Enabled = labCfgEnabled && EnableRewiring;
            grpRewireVoltage.Enabled = labCfgEnabled && EnableRewiring;
            groupDigInputs.Enabled = grpDigitals.Enabled = groupDigOutputs.Enabled = labCfgEnabled && EnableDigitals;
            newLcdPanel.Enabled = labCfgEnabled && ShowStatusTab;

            cbEthMedium.Enabled = labCfgEnabled && EnableEthernetMedium;
            cbWamLinkType.Enabled = labCfgEnabled && EnableWamLinkType;
            cbMobileTechType.Enabled = labCfgEnabled && EnableGPRSSettings && EnablePreferredMobileTech;
            cbUwiring.Enabled = labCfgEnabled && Enable3WSettings;
            cbFreqSyncChannel.Enabled = labCfgEnabled && Enable3WSettings;
            cbFreqCalcAlgorithm.Enabled = labCfgEnabled && Enable3WSettings;
            tbMac.Enabled = labCfgEnabled && AdminMode;
            var disableWamIp = EnableWamLinkType && GetValueOrDefault<AlvedexLinkType>(cbWamLinkType.SelectedValue, AlvedexLinkType.Ppp) == AlvedexLinkType.Ethernet;
            tbWamPdcIp.Enabled = labCfgEnabled && !disableWamIp;
        }

        /// <summary>
        /// BackColor is written only where it differs from the target colour.
        /// </summary>
        private void SetInputBoxColor(Control panel, Color color)
        {
            foreach (var tb in panel.DescendantsOfType<TextBoxBase>().Where(tb => tb != tbUserLog))
            {
                if (tb.BackColor != color) tb.BackColor = color;
            }
        }

        /// <summary>
        /// Enabled is written only on controls whose state differs from the target.
        /// </summary>
        private void EnableInputs(bool enable, IEnumerable<Control> controls)
        {
            foreach (var c in controls)
            {
                if (c.Enabled != enable)
                    c.Enabled = enable;
            }
        }

        /// <summary>
        /// Fills the form from a device configuration, one section at a time, on the UI thread. The
        /// Digitals, C37118 and Alvedex writers return on null and catch their own errors, so a
        /// failure in one of them is logged without stopping the sections after it. The outer catch
        /// handles anything that still escapes. NoWindowOnError suppresses only the dialog, not the
        /// log entry.
        /// </summary>
        public void WriteToGui(DeviceConfig cfg)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<DeviceConfig>(WriteToGui), cfg);
                return;
            }
            try
            {
                WriteToGui(cfg.Mobile);
                WriteToGui(cfg.Alvedex);
                WriteToGui(cfg.Ethernet);
                WriteToGui(cfg.C37118);
                WriteToGui(cfg.Meas);
                WriteToGui(cfg.Digitals);
                WriteToGui(cfg.SerialNo);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (!NoWindowOnError)
                    ErrorMessageForm.Show("Unable to set GUI value", ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Writes only when exactly four digital statuses are present; otherwise the combos and
        /// their confirmation colour stay unchanged.
        /// </summary>
        private void WriteToGui(DigitalsConfig dig)
        {
          if (dig == null) return;
          var dsConfigs = dig.DigitalStatuses;
          if (dsConfigs == null || dsConfigs.Count != 4) return;

            try
            {
                cbDig1.SelectedValue = dsConfigs[0];
                cbDig2.SelectedValue = dsConfigs[1];
                cbDig3.SelectedValue = dsConfigs[2];
                cbDig4.SelectedValue = dsConfigs[3];

                Log.Info("Digital settings written to UI");
                SetInputsConfirmed(grpDigitals, true);

            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (!NoWindowOnError)
                    ErrorMessageForm.Show("Unable to set GUI value", ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Assigns the links to the four link panels in order. A null link leaves its panel
        /// unchanged, and panels past the link count are cleared; with two links, panels 0 and 1
        /// get them and panels 2 and 3 get null. A null or empty list returns before anything
        /// changes. Otherwise, all four link groups are then marked confirmed.
        /// </summary>
        private void WriteToGui(C37118Config cfg)
        {
            if (cfg == null) return;
            var links = cfg.Links;
            if (links == null || links.Count == 0) return;
            try
            {
                var count = links.Count.LimitTo(0, 4);
                for (int i = 0; i < count; i++)
                {
                    var link = links[i];
                    if (link == null)
                        continue;
                    _linkCfgPanels[i].Config = link;
                }
                for (int i = count; i < 4; i++)
                {
                    _linkCfgPanels[i].Config = null;
                }
                LogMsg("C37.118 settings written to UI");
                SetInputsConfirmed(grpLinkA, true);
                SetInputsConfirmed(grpLinkB, true);
                SetInputsConfirmed(grpLinkC, true);
                SetInputsConfirmed(grpLinkD, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (!NoWindowOnError)
                    ErrorMessageForm.Show("Unable to set GUI value", ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Copies the WAM link settings into their fields, with numbers written as their ToString
        /// text, and marks the WAM group confirmed.
        /// </summary>
        private void WriteToGui(AlvedexConfig wam)
        {
            if (wam == null) return;
            try
            {
                cbWamLinkType.SelectedValue = wam.Type;
                tbWamPmuId.Text = wam.PmuId.ToString();
                tbWamPdcIp.Text = wam.Host;
                tbWamGprsPort.Text = wam.GprsPort.ToString();
                tbWamEthPort.Text = wam.EthernetPort.ToString();

                LogMsg("Alvedex settings written to UI");
                SetInputsConfirmed(grpWam, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (!NoWindowOnError)
                    ErrorMessageForm.Show("Unable to set GUI value", ex.Message, ex.ToString());
            }
        }
    }
}
