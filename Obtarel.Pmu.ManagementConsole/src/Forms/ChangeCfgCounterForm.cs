/*
 * Collects a target configuration counter and an auto-send choice for one device. On Change it
 * wraps them in a ChangeCfgCounterUserCommand addressed to deviceId, raises CfgCounterChanged with
 * it and closes, even when no handler is attached.
 */
using System;
using System.Windows.Forms;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Sets the C37.118 configuration counter of a PMU's output channels.
    /// </summary>
    public class ChangeCfgCounterForm : Form
    {
        /// <summary>
        /// The Maximum of 65535 keeps the decimal Value within the int cast in the click handler.
        /// </summary>
        private readonly NumericUpDown _counter = new NumericUpDown { Dock = DockStyle.Top, Maximum = ushort.MaxValue };
        private readonly CheckBox _autoSendConfig = new CheckBox { Dock = DockStyle.Top, Text = "Send the configuration after the change", Checked = true };

        public event Action<IInterProcMessage> CfgCounterChanged;

        public ChangeCfgCounterForm(int deviceId)
        {
            Text = $"PMU#{deviceId}: change cfg counter";
            ClientSize = new System.Drawing.Size(300, 80);
            var change = new Button { Text = "Change", Dock = DockStyle.Bottom };
            change.Click += (s, e) => {
                var command = new ChangeCfgCounterUserCommand { TargetCfgCounter = (int)_counter.Value, AutoSendConfig = _autoSendConfig.Checked };
                CfgCounterChanged?.Invoke(new UserCommandDTO(deviceId, command));
                Close();
            };
            // Controls are added in reverse of their on-screen order: the control added last docks
            // first, so the counter box ends up above the check box and the button sits at the
            // bottom.
            Controls.Add(_autoSendConfig);
            Controls.Add(_counter);
            Controls.Add(change);
        }
    }
}
