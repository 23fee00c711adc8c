/*
 * Builds and shows a WinForms context menu for one device id. Commands from the provider become
 * separators (no name), submenus (PmuCommandCollection, recursively) or clickable items. A click
 * may first ask for Yes/No confirmation, then gets a GuiContext from the context provider and runs
 * the command, logging any exception and showing an error box. After the menu closes, its Closed
 * handler is removed and the strip is disposed later on its own UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Creates context menus from defined pmu commands.
    /// </summary>
    internal class PmuContextMenuManager : IPmuContextMenuManager
    {
        #region Fields

        private static readonly ILog Log = LogManager.GetLogger("PmuContextMenuManager");
        /// <summary>
        /// Device id passed to the commands provider and shown in the confirmation dialog's text
        /// and title.
        /// </summary>
        private readonly int _id;
        private readonly IPmuCommandsProvider _commandsProvider;

        #endregion //Fields

        #region Constructors

        /// <summary>
        /// Crates a new instance of this manager.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="commandsProvider"></param>
        public PmuContextMenuManager(int id, IPmuCommandsProvider commandsProvider)
        {
            commandsProvider.ThrowIfNull(nameof(commandsProvider));
            _id = id;
            _commandsProvider = commandsProvider;
        }

        #endregion //Constructors
    
        #region IPmuContextMenuManager Members

        /// <summary>
        /// IPmuContextMenuManager implementation.
        /// </summary>
        public void ShowMenu(Control ctrl, MouseEventArgs e, Func<GuiContext> ctxProvider)
        {
            var ctx = new ContextMenuStrip();
            // Commands are fetched again on every ShowMenu, so a provider whose result changes
            // affects the next menu opened.
            foreach (var command in _commandsProvider.GetCommands(_id))
            {
                AddMenuItemToCollection(ctx.Items, e, ctxProvider, command);
            }
            // The handler is attached before Show, so closing the menu always leads to disposal.
            ctx.Closed += ctx_Closed;
            ctx.Show(ctrl, e.X, e.Y);
        }

        /// <summary>
        /// Generate menu items and add into item collection.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="e"></param>
        /// <param name="ctxProvider"></param>
        /// <param name="command"></param>
        private void AddMenuItemToCollection(ToolStripItemCollection items, MouseEventArgs e, Func<GuiContext> ctxProvider,
                                            IPmuCommand command)
        {
            // Nameless commands become separators; their Enabled flag and action are not used.
            if (command.Name.IsNullOrEmpty())
            {
                items.Add(new ToolStripSeparator());
                return;
            }

            // The parent item gets no click handler and no Enabled value from the command.
            // Children go into its drop-down, so separators and deeper submenus work at any
            // nesting level.
            if (command is PmuCommandCollection)
            {
                var collection = (PmuCommandCollection) command;
                var item = new ToolStripMenuItem(collection.Name);
                items.Add(item);
                foreach (var c in collection.Children)
                {
                    AddMenuItemToCollection(item.DropDownItems, e, ctxProvider, c);
                }
            }
            else
            {
                // The context is requested only when the item is clicked, not while the menu is
                // built.
                items.Add(CreateMenu(command, e, () => ctxProvider()));
            }
        }

        /// <summary>
        /// Fixes possible memory leak.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ctx_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            var ctx = sender as ContextMenuStrip;
            try
            {
                ctx.Closed -= ctx_Closed;
            }
            catch
            {
            }
            // Dispose is deferred: a pool thread waits 10 ms, then BeginInvoke posts Dispose to
            // the thread that owns the strip's handle. The strip is therefore not disposed from
            // inside its own Closed event.
            ThreadPool.QueueUserWorkItem(s =>
            {
                Thread.Sleep(10);
                try
                {
                    ctx.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ctx.Dispose();
                        }
                        catch
                        {
                        }
                    }));
                }
                catch (Exception x)
                {
                    // A failing BeginInvoke is logged. An exception from Dispose itself is caught
                    // inside the posted delegate and silently dropped.
                    Log.Error(x);
                }
            });
        }

        /// <summary>
        /// Creates and shows the context menu.
        /// </summary>
        /// <param name="ctrl"></param>
        /// <param name="e"></param>
        public void ShowMenu(Control ctrl, MouseEventArgs e)
        {
            // The default context is fixed at the click location and always reports the mouse as
            // not hovering the map.
            ShowMenu(ctrl, e, () => new GuiContext() {MouseLocation = e.Location, IsMouseHoveringMap = false});
        }

        #endregion //IPmuContextMenuManager Members

        #region Helpers

        /// <summary>
        /// Creates the winforms ContextMenuStrip.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="e"></param>
        /// <param name="ctxProvider"></param>
        /// <returns></returns>
        private ToolStripItem CreateMenu(IPmuCommand command, MouseEventArgs e, Func<GuiContext> ctxProvider)
        {
            // Execute is passed as the action. Copying Enabled makes disabled commands show greyed
            // out so they cannot be clicked.
            var item = CreateMenu(command.Name, command.Execute, command.NeedsConfirmation, ctxProvider);
            item.Enabled = command.Enabled;
            return item;
        }

        /// <summary>
        /// Creates the winforms ContextMenuStrip.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="action"></param>
        /// <param name="mustConfirm"></param>
        /// <param name="ctxProvider"></param>
        /// <returns></returns>
        private ToolStripMenuItem CreateMenu(string text, Action<GuiContext> action, bool mustConfirm,
                                             Func<GuiContext> ctxProvider)
        {
            // The click handler ignores its sender and event args. All it needs is captured: name,
            // action, confirmation flag and context provider.
            return new ToolStripMenuItem(text, null, (e, a) => ExecuteAfterConfirmation(text, action, mustConfirm, ctxProvider));
        }

        /// <summary>
        /// The action delegate is invoked only after user confirmation.
        /// </summary>
        private void ExecuteAfterConfirmation(string cmdName, Action<GuiContext> action, bool mustConfirm, Func<GuiContext> ctxProvider)
        {
            if (mustConfirm)
            {
                // Button2 (No) is the default, so pressing Enter declines. For example, with _id 7
                // the title reads "PMU#7 command must be confirmed".
                DialogResult result = MessageBox.Show($"Confirm command for PMU#{_id}:\r\n\r\nAre you sure you want to [{cmdName}]?", $"PMU#{_id} command must be confirmed", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.No)
                    return;
            }
            
            try
            {
                // ctxProvider is called inside the try, so exceptions it throws are handled like
                // exceptions from the command.
                action.Invoke(ctxProvider());
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // The box shows only the command name; the exception details go to the log only.
                MessageBox.Show("Error while executing command [" + cmdName + "]" + Environment.NewLine +
                                Environment.NewLine);
            }
        }

        #endregion Helpers
    }
}
