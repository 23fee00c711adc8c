/*
 * Collects a start and end time and raises RangeRequested with both converted to UTC. The start
 * defaults to one hour before now, and the end to the picker's default of the current time. The
 * form stays open after each request.
 */
using System;
using System.Windows.Forms;
using Obtarel.Collections;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Asks for a time range of a PMU's data.
    /// </summary>
    public class RequestTimerangeForm : Form
    {
        private readonly DateTimePicker _from = new DateTimePicker { Dock = DockStyle.Top, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
        private readonly DateTimePicker _to = new DateTimePicker { Dock = DockStyle.Top, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };

        public event Action<Range<DateTime>> RangeRequested;

        public RequestTimerangeForm(int pmuId)
        {
            Text = $"PMU#{pmuId}: time range";
            ClientSize = new System.Drawing.Size(300, 100);
            _from.Value = DateTime.Now.AddHours(-1);
            var request = new Button { Text = "Request", Dock = DockStyle.Bottom };
            // ToUniversalTime treats both picker values as local time: at UTC+2, a start of 10:00
            // becomes 08:00 UTC.
            request.Click += (s, e) => RangeRequested?.Invoke(new Range<DateTime>(_from.Value.ToUniversalTime(), _to.Value.ToUniversalTime()));
            Controls.Add(_to);
            Controls.Add(_from);
            Controls.Add(request);
        }
    }
}
