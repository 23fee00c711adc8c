/*
 * Shows the printout of a record, the text of its text blocks, for the printer of its torch, with
 * an Edit button that asks the owner to open an editor on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Controls
{
	public class PrintoutView : UserControl
	{
		private readonly TextBox _text = new TextBox
			{
				Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
				Font = new Font(FontFamily.GenericMonospace, 9F)
			};

		public PrintoutView(int printerId, IEnumerable<TextBlock> blocks)
		{
			PrinterId = printerId;
			EntireText = string.Concat(blocks.Select(b => b.Text));
			_text.Text = EntireText.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
			var editButton = new Button { Text = "Edit", Dock = DockStyle.Bottom };
			editButton.Click += (s, e) => UserEditRequest?.Invoke(this);
			Controls.Add(_text);
			Controls.Add(editButton);
		}

		public int PrinterId { get; private set; }

		public string EntireText { get; private set; }

		public event Action<PrintoutView> UserEditRequest;
	}
}
