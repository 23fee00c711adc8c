/*
 * Collects a frame counter and a block range. On Request it raises RangeRequested with a
 * WaveformRangeRequestUserCommand asking for all channels. pmuId only appears in the title and is
 * not part of the command, so the handler must know which PMU it targets.
 */
using System;
using System.Windows.Forms;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Asks for the waveform blocks of one frame counter.
    /// </summary>
    public class RequestWaveformForm : Form
    {
        /// <summary>
        /// Each Maximum matches the type its value is cast to in the handler: uint for the counter,
        /// ushort (65535) for the block numbers.
        /// </summary>
        private readonly NumericUpDown _counter = new NumericUpDown { Dock = DockStyle.Top, Maximum = uint.MaxValue };
        private readonly NumericUpDown _fromBlock = new NumericUpDown { Dock = DockStyle.Top, Maximum = ushort.MaxValue };
        private readonly NumericUpDown _toBlock = new NumericUpDown { Dock = DockStyle.Top, Maximum = ushort.MaxValue };

        public event Action<IUserCommand> RangeRequested;

        public RequestWaveformForm(int pmuId, uint counter)
        {
            Text = $"PMU#{pmuId}: request waveform";
            ClientSize = new System.Drawing.Size(300, 150);
            _counter.Value = counter;
            var request = new Button { Text = "Request", Dock = DockStyle.Bottom };
            // From and To are copied as entered; nothing here checks that FromBlock does not
            // exceed ToBlock.
            request.Click += (s, e) => RangeRequested?.Invoke(new WaveformRangeRequestUserCommand {
                MessageCounter = (uint)_counter.Value,
                FromBlock = (ushort)_fromBlock.Value,
                ToBlock = (ushort)_toBlock.Value,
                RequestedChannels = WaveformRangeRequestUserCommand.AllChannels
            });
            // Each field is added before its label, so the label docks above it, and the rows read
            // frame counter, from block, to block from the top.
            Controls.Add(_toBlock);
            Controls.Add(new Label { Text = "To block:", Dock = DockStyle.Top });
            Controls.Add(_fromBlock);
            Controls.Add(new Label { Text = "From block:", Dock = DockStyle.Top });
            Controls.Add(_counter);
            Controls.Add(new Label { Text = "Frame counter:", Dock = DockStyle.Top });
            Controls.Add(request);
        }
    }
}
