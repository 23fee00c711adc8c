/*
 * A named command that holds child commands and has a null action. PmuContextMenuManager shows it
 * as a submenu, adds its Children recursively and gives it no click handler.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Visualized as submenu.
    /// </summary>
    internal class PmuCommandCollection : PmuCommand
    {
        #region Constructor

        public PmuCommandCollection(string name, bool enabled, IEnumerable<IPmuCommand> childItems) : base(name, enabled, (Action<GuiContext>)null)
        {
            childItems.ThrowIfNull(nameof(childItems));
            // The sequence is stored as given, so it is enumerated again each time a menu is
            // built.
            Children = childItems;
        }

        #endregion //Constructor

        #region Members

        public IEnumerable<IPmuCommand> Children { get; }

        #endregion //Members
    }
}
