using System.ComponentModel;
using System.Windows.Forms;

namespace Obtarel.WinForms.Extensions
{
    public static partial class ControlExt
    {
        /// <summary>
        /// True when the control, or one of its parents, is hosted by a designer.
        /// </summary>
        public static bool IsInDesignMode(this Control @this)
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return true;
            }

            for (var control = @this; control != null; control = control.Parent)
            {
                if (control.Site != null && control.Site.DesignMode)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
