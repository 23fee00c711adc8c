/*
 * Edits a printout's text for one printer; Send and Cancel ask the owner to send the modified text
 * or to drop the editor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.Weld.Configurator.Controls
{
	public class PrintoutEditorView : UserControl
	{
		private readonly TextBox _text = new TextBox
			{
				Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
				Font = new Font(FontFamily.GenericMonospace, 9F)
			};

		public PrintoutEditorView(int printerId, string text)
		{
			PrinterId = printerId;
			_text.Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
			var sendButton = new Button { Text = "Send to printer " + printerId, AutoSize = true };
			var cancelButton = new Button { Text = "Cancel", AutoSize = true };
			sendButton.Click += (s, e) => SendRequested?.Invoke(this);
			cancelButton.Click += (s, e) => CancelRequested?.Invoke(this);
			buttons.Controls.Add(sendButton);
			buttons.Controls.Add(cancelButton);
			Controls.Add(_text);
			Controls.Add(buttons);
		}

		public int PrinterId { get; private set; }

		public string ModifiedText
		{
			// PrintoutSender splits the text into lines at "\r\n".
			get { return _text.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"); }
		}

		public event Action<PrintoutEditorView> SendRequested;
		public event Action<PrintoutEditorView> CancelRequested;
	}
}
