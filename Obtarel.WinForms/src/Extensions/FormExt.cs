/*
 * Extension methods on forms.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace Obtarel.WinForms.Extensions
{
	public static class FormExt
	{
		/// <summary>
		/// Gives the form the icon of the process's main window when that window is a Windows Forms
		/// Form with an icon; any failure leaves the form's own icon.
		/// </summary>
		public static void SetMainFormIcon(this Form @this)
		{
			try
			{
				using (var curProc = Process.GetCurrentProcess())
				{
					var mainForm = Control.FromHandle(curProc.MainWindowHandle) as Form;
					if (mainForm != null && mainForm.Icon != null)
						@this.Icon = mainForm.Icon;
				}
			}
			catch
			{
			}
		}
	}
}
