/*
 * Extension methods on data grid views.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.WinForms.Extensions
{
	public static class DataGridViewExt
	{
		/// <summary>
		/// Draws each row's 1-based number in its row header.
		/// </summary>
		public static void ShowNumbersInRowHeaders(this DataGridView @this)
		{
			@this.RowPostPaint += (sender, e) =>
			{
				var header = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, @this.RowHeadersWidth, e.RowBounds.Height);
				TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), @this.RowHeadersDefaultCellStyle.Font ?? @this.Font,
					header, @this.RowHeadersDefaultCellStyle.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
			};
		}
	}
}
