/*
 * Collects a PMU list and a text message for sending. On Send the list text is parsed with
 * CommaSeparatedIntListSerializer.WithDashes. If parsing throws, an error form shows the text and
 * the exception, and nothing is raised. Otherwise the message is ASCII-encoded and raised with the
 * parsed ids through CustomCommandRequested. The form stays open after each send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Obtarel.Parsing;
using Obtarel.WinForms.Forms;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Asks for a raw message and the PMUs it is sent to.
    /// </summary>
    public class CustomCommandForm : Form
    {
        public class CustomCommandData
        {
            public List<int> Pmus { get; set; }

            public byte[] Data { get; set; }
        }

        private readonly TextBox _pmus = new TextBox { Dock = DockStyle.Top };
        private readonly TextBox _message = new TextBox { Dock = DockStyle.Top };

        public event Action<CustomCommandData> CustomCommandRequested;

        /// <param name="pmuId">The PMU the message goes to first.</param>
        /// <param name="allowMultiplePmus">Whether other PMUs may be added to the list.</param>
        public CustomCommandForm(int pmuId, bool allowMultiplePmus)
        {
            Text = "Send custom message";
            ClientSize = new System.Drawing.Size(400, 110);
            _pmus.Text = pmuId.ToString();
            // When multiple PMUs are not allowed, the box is read-only and keeps only the text of
            // pmuId.
            _pmus.ReadOnly = !allowMultiplePmus;
            var send = new Button { Text = "Send", Dock = DockStyle.Bottom };
            send.Click += (s, e) => {
                List<int> pmus;
                try
                {
                    pmus = CommaSeparatedIntListSerializer.WithDashes.Deserialize(_pmus.Text).ToList();
                }
                catch (Exception ex)
                {
                    ErrorMessageForm.Show(this, "Invalid parameter", "Invalid PMU list \"" + _pmus.Text + "\": " + ex.Message, ex.ToString());
                    return;
                }
                // Encoding.ASCII turns each character outside 0–127 into '?', so non-ASCII text is
                // sent as question marks.
                CustomCommandRequested?.Invoke(new CustomCommandData { Pmus = pmus, Data = Encoding.ASCII.GetBytes(_message.Text) });
            };
            // Each label is added after its box, so it docks above that box: the control added
            // last takes the topmost place.
            Controls.Add(_message);
            Controls.Add(new Label { Text = "Message:", Dock = DockStyle.Top });
            Controls.Add(_pmus);
            Controls.Add(new Label { Text = "PMUs (e.g. 1,3,5-7):", Dock = DockStyle.Top });
            Controls.Add(send);
            // With AcceptButton set, Enter in either text box triggers Send.
            AcceptButton = send;
        }
    }
}
