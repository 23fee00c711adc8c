/*
 * Inert IItemSelector for views with no baud-rate control: it exposes no items, index 0 and an
 * empty selection, and ignores every write except Enabled.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Obtarel.Connections.ConfigForms
{
    public class DummySelector : IItemSelector
    {
        public IEnumerable<string> Items
        {
            get
            {
                yield break;
            }
            set
            {

            }
        }

        public int SelectedIndex
        {
            get => 0;
            set
            {
            }
        }

        public string SelectedItem
        {
            get => "";
            set
            {
            }
        }

        public bool Enabled { get; set; }
    }
}
