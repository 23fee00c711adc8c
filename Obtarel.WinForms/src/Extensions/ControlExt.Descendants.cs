using System.Collections.Generic;
using System.Windows.Forms;

namespace Obtarel.WinForms.Extensions
{
    public static partial class ControlExt
    {
        /// <summary>
        /// Every control of type T below this one, at any depth.
        /// </summary>
        public static IEnumerable<T> DescendantsOfType<T>(this Control @this) where T : Control
        {
            foreach (Control child in @this.Controls)
            {
                if (child is T match)
                    yield return match;
                foreach (var descendant in child.DescendantsOfType<T>())
                    yield return descendant;
            }
        }
    }
}
