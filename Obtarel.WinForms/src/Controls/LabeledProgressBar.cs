/*
 * Standard progress bar with its Text drawn centred over the bar after each paint.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Obtarel.WinForms.Controls
{
	public class LabeledProgressBar : ProgressBar
	{
		private const int WM_PAINT = 0x000F;

		[Browsable(true)]
		public override string Text
		{
			get { return base.Text; }
			set
			{
				base.Text = value;
				Invalidate();
			}
		}

		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			if (m.Msg != WM_PAINT || string.IsNullOrEmpty(Text))
				return;
			using (var g = CreateGraphics())
				TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}
}
