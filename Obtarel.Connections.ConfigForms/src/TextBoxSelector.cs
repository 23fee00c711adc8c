/*
 * Adapts a TextBox to IItemSelector, treating its whole text as both the only item and the
 * selection.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Obtarel.Extensions;

namespace Obtarel.Connections.ConfigForms
{
    public class TextBoxSelector : IItemSelector
    {
        private readonly TextBox _tb;

        public TextBoxSelector(TextBox tb)
        {
            _tb = tb;
        }

        public IEnumerable<string> Items
        {
            get => _tb.Text.AsSingleEnumerable();
            // Assigned items are discarded. An empty box gets a random number between 1000 and
            // 65000 from StaticRandom, while typed or saved text survives each refresh.
            set
            {
                if (_tb.Text.IsNullOrEmpty())
                {
                    _tb.Text = StaticRandom.Next(1000, 65000).ToString();
                }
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
            get => _tb.Text;
            set => _tb.Text = value;
        }

        public bool Enabled { get => _tb.Enabled; set => _tb.Enabled = value; }
    }
}
