/*
 * Edits one device streaming link configuration in a panel of sibling controls. The constructor
 * binds both drop-downs to name/value lists and marks edited text boxes yellow. Changing the type
 * drop-down re-runs the enable rules. Config reads the controls into a new C37118LinkConfig or
 * writes one back into them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Obtarel.Collections;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.WinForms.Extensions;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    public partial class C37118LinkCfg : UserControl
    {
        /// <summary>
        /// Supplies the name/value lists that fill the type and frame-rate drop-downs.
        /// </summary>
        private readonly DeviceConfigGui _deviceConfig = new DeviceConfigGui();
        private bool _adminMode = true;

        public C37118LinkCfg()
        {
            InitializeComponent();

            foreach (var combo in this.DescendantsOfType<ComboBox>())
            {
                combo.DisplayMember = nameof(NameValuePair.Name);
                combo.ValueMember = nameof(NameValuePair.Value);
            }

            foreach (var inputBox in this.DescendantsOfType<TextBoxBase>())
            {
                // Setting Text in code also raises TextChanged, so values loaded through the
                // Config setter are highlighted too.
                inputBox.TextChanged += (s, e) => inputBox.BackColor = Color.Yellow;
            }

            // This handler is attached before the lists are loaded, so loading the type list
            // already sets which inputs are enabled.
            cbC37type.SelectedIndexChanged += (s, e) => C37EnableInputs(cbC37type);

            ComboConfig(cbC37type, _deviceConfig.GetC37118CommTypes());
            ComboConfig(cbC37framerate, _deviceConfig.GetC37118FrameRates());
        }


        public C37118LinkConfig Config
        {
            get
            {
                // Each ushort.Parse throws if the control's text is not a whole number from 0 to
                // 65535. The address is parsed only for data-over-UDP types, and bad text throws
                // FormatException.
                var connType = GetValueOrDefault<C37118ConnType>(cbC37type.SelectedValue);
                return new C37118LinkConfig
                {
                    Type = connType,
                    PmuId = ushort.Parse(tbC37pmuId.Text),
                    CfgPort = ushort.Parse(tbC37cfgPort.Text),
                    DataPort = ushort.Parse(tbC37dataPort.Text),
                    FrameRate = GetValueOrDefault<short>(cbC37framerate.SelectedValue),
                    UdpDestIp = connType.IsDataUdp()
                        ? IPAddress.Parse(tbC37udpDestIp.Text.Trim())
                        : IPAddress.Broadcast
                };
            }
            set
            {
                var config = value;
                if (config != null)
                {
                    cbC37type.SelectedValue = config.Type;
                    tbC37pmuId.Text = config.PmuId.ToString();
                    tbC37cfgPort.Text = config.CfgPort.ToString();
                    tbC37dataPort.Text = config.DataPort.ToString();
                    // A frame rate of zero or less falls back to 50.
                    cbC37framerate.SelectedValue = config.FrameRate > 0 ? config.FrameRate : (short)50;
                    // A null address leaves the previous text in place.
                    if (config.UdpDestIp != null) tbC37udpDestIp.Text = config.UdpDestIp.ToString();
                }
                else
                    cbC37type.SelectedValue = C37118ConnType.None;
            }
        }

        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        private static T GetValueOrDefault<T>(object comboValue)
        {
            // An empty selection gives default(T), such as 0. Otherwise the value is unboxed, so
            // it must be stored as exactly T or its enum type.
            return comboValue == null ? default(T) : (T)comboValue;
        }

        private void ComboConfig(ComboBox combo, IIndexable<NameValuePair> values,
            bool preserveSelectedIdx = false)
        {
            // With preserveSelectedIdx false, the first entry is selected. An empty list would
            // make setting index 0 throw.
            var idx = preserveSelectedIdx ? combo.SelectedIndex : 0;
            combo.DataSource = values.ToArray();
            combo.SelectedIndex = idx;
        }

        private void C37EnableInputs(ComboBox c37typeCombo)
        {
            var connType = (C37118ConnType)c37typeCombo.SelectedValue;
            var isNone = connType == C37118ConnType.None;

            // Only sibling input controls are switched, so labels stay enabled.
            var otherControls = c37typeCombo.Parent.Controls.Cast<Control>()
                .Where(c => (c is ComboBox || c is TextBox || c is NumericUpDown) &&
                            c != c37typeCombo).ToList();
            // For example, None disables every input. A data-over-UDP type enables them all,
            // including the one whose name ends in destip.
            EnableInputs(!isNone, otherControls.Where(c => !c.Name.ToLowerInvariant().EndsWith("destip")));
            EnableInputs(connType.IsDataUdp(), otherControls.Where(c => c.Name.ToLowerInvariant().EndsWith("destip")));
        }

        private static void EnableInputs(Boolean enable, IEnumerable<Control> controls)
        {
            foreach (var c in controls) c.Enabled = enable;
        }

        public Boolean AdminMode
        {
            get => _adminMode;
            // The setter only stores the flag and returns early when the value is unchanged.
            set
            {
                if (_adminMode == value) return;
                _adminMode = value;
            }
        }
    }
}
