/*
 * Dialog for a phone number. When shown with ShowDialog, Send (or Enter, via AcceptButton) closes
 * it with DialogResult.OK. The caller then reads PhoneNumber, which is the box text trimmed of
 * surrounding whitespace.
 */
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Asks for the phone number that a test SMS is sent to.
    /// </summary>
    public class SmsTestForm : Form
    {
        private readonly TextBox _phone = new TextBox { Dock = DockStyle.Top, Text = "+" };

        public SmsTestForm()
        {
            Text = "Send test SMS";
            ClientSize = new System.Drawing.Size(300, 60);
            var ok = new Button { Text = "Send", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(_phone);
            Controls.Add(ok);
            // Added last, so it docks first and sits above the phone box.
            Controls.Add(new Label { Text = "Phone number (international, e.g. +38591...):", Dock = DockStyle.Top });
            AcceptButton = ok;
        }

        public string PhoneNumber => _phone.Text.Trim();
    }
}
