/*
 * Collects a frame counter range, a frames-per-second rate and a SpeedPolicy for reading packets
 * again. On Request it raises RangeRequested with a StatusRange that pairs Range<uint>(from, to)
 * with a RangeRequestInfo, tagged "User" at high priority. Both range ends start at the given
 * counter. The form stays open after each request.
 */
using System;
using System.Windows.Forms;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Asks for a range of frame counters to be read again from a PMU's flash, and at which speed.
    /// </summary>
    public class RequestPacketsForm : Form
    {
        /// <summary>
        /// uint.MaxValue bounds both boxes, so the (uint) casts in the click handler stay in range.
        /// </summary>
        private readonly NumericUpDown _from = new NumericUpDown { Dock = DockStyle.Top, Maximum = uint.MaxValue };
        private readonly NumericUpDown _to = new NumericUpDown { Dock = DockStyle.Top, Maximum = uint.MaxValue };
        private readonly NumericUpDown _fps = new NumericUpDown { Dock = DockStyle.Top, Minimum = 1, Maximum = 100 };
        /// <summary>
        /// The combo box is bound to every SpeedPolicy value, so SelectedItem is always one of them
        /// and the cast in the handler holds.
        /// </summary>
        private readonly ComboBox _policy = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = Enum.GetValues(typeof(SpeedPolicy)) };

        public event Action<StatusRange<IRangeRequestInfo>> RangeRequested;

        public RequestPacketsForm(int pmuId, uint counter, int gridFreq)
        {
            Text = $"PMU#{pmuId}: request flash packets";
            ClientSize = new System.Drawing.Size(300, 200);
            _from.Value = counter;
            _to.Value = counter;
            // A grid frequency of zero or less falls back to 50. gridFreq must not exceed 100, the
            // box's Maximum, or the Value setter throws ArgumentOutOfRangeException.
            _fps.Value = gridFreq > 0 ? gridFreq : 50;
            var request = new Button { Text = "Request", Dock = DockStyle.Bottom };
            request.Click += (s, e) => {
                // The rate is the box value, from 1 to 100. The order of From and To is passed on
                // as entered.
                var info = new RangeRequestInfo(new Fps((int)_fps.Value), (SpeedPolicy)_policy.SelectedItem, "User", RequestPriority.High);
                RangeRequested?.Invoke(new StatusRange<IRangeRequestInfo>(new Range<uint>((uint)_from.Value, (uint)_to.Value), info));
            };
            Controls.Add(_policy);
            Controls.Add(new Label { Text = "Speed policy:", Dock = DockStyle.Top });
            Controls.Add(_fps);
            Controls.Add(new Label { Text = "Frames per second:", Dock = DockStyle.Top });
            Controls.Add(_to);
            Controls.Add(new Label { Text = "To counter:", Dock = DockStyle.Top });
            Controls.Add(_from);
            Controls.Add(new Label { Text = "From counter:", Dock = DockStyle.Top });
            Controls.Add(request);
        }
    }
}
