/*
 * Subscribes one abstract click handler to every non-null menu item passed to the constructor, so
 * a subclass handles clicks from the whole group in one place. Disposing unsubscribes that handler
 * from each item and then disposes the items, while finalization only unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Obtarel.WinForms.Components
{
    public abstract class MultipleMenuItemsManager : IDisposable
    {
        private readonly List<ToolStripItem> _toolStripItems;

        protected IEnumerable<ToolStripItem> ToolStripItems
            => _toolStripItems;

        public MultipleMenuItemsManager(params ToolStripItem[] toolStripItems)
        {
            if (toolStripItems == null)
            {
                throw new ArgumentNullException(nameof(toolStripItems));
            }

            // Copies the array into a list, so later changes to the caller's array don't change
            // which items are tracked. Null entries are kept, and every loop skips them.
            _toolStripItems = new List<ToolStripItem>(toolStripItems);

            AttachHandlers();
        }

        ~MultipleMenuItemsManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            DetachHandlers();

            if (disposing)
            {
                foreach (var toolStripItem in _toolStripItems)
                {
                    toolStripItem?.Dispose();
                }
            }
        }

        /// <summary>
        /// Receives clicks from every tracked item, and sender is the item that raised the click.
        /// </summary>
        protected abstract void ToolStripItem_Click(object sender, EventArgs e);

        private void AttachHandlers()
        {
            foreach (var toolStripItem in _toolStripItems)
            {
                if (toolStripItem != null)
                {
                    toolStripItem.Click += ToolStripItem_Click;
                }
            }
        }

        private void DetachHandlers()
        {
            foreach (var toolStripItem in _toolStripItems)
            {
                if (toolStripItem != null)
                {
                    toolStripItem.Click -= ToolStripItem_Click;
                }
            }
        }
    }
}
