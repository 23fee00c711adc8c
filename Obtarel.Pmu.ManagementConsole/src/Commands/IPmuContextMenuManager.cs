using System;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Creates context menus from defined pmu commands.
    /// </summary>
    public interface IPmuContextMenuManager
    {
        /// <summary>
        /// Creates and shows the context menu.
        /// </summary>
        /// <param name="ctrl"></param>
        /// <param name="e"></param>
        void ShowMenu(Control ctrl, MouseEventArgs e);

        /// <summary>
        /// Creates and shows the context menu, using the given provider for the command context.
        /// </summary>
        /// <param name="ctrl"></param>
        /// <param name="e"></param>
        /// <param name="ctxProvider"></param>
        void ShowMenu(Control ctrl, MouseEventArgs e, Func<GuiContext> ctxProvider);
    }
}
