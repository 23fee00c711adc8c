/*
 * Adapts a ComboBox to IItemSelector. Assigning items always rebuilds the list and then picks a
 * default selection: the first item, or the last one with Options.SelectMaxValueOnChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obtarel.Connections.ConfigForms
{
    public class ComboSelector : IItemSelector
    {
        private readonly Options _opt;
        public enum Options
        {
            None = 0,
            SelectMaxValueOnChange = 1
        }

        private readonly ComboBox _cmb;

        public ComboSelector(ComboBox cmb, Options opt)
        {
            _cmb = cmb;
            _opt = opt;
        }

        public ComboSelector(ComboBox cmb) : this(cmb, Options.None)
        {
            
        }

        public IEnumerable<string> Items
        {
            get => _cmb.Items.Cast<string>();
            set
            {
                // Copied to an array once, so the sequence is enumerated a single time before the
                // combo is cleared.
                var newItems = value.ToArray();

                _cmb.Items.Clear();
                _cmb.Items.AddRange(newItems);

                // An empty list leaves nothing selected. For example, items "9600", "115200" with
                // SelectMaxValueOnChange select index 1.
                if (newItems.Length > 0)
                {
                    if (_opt == Options.SelectMaxValueOnChange)
                    {
                        _cmb.SelectedIndex = newItems.Length - 1;
                    }
                    else
                    {
                        _cmb.SelectedIndex = 0;
                    }
                }
            }
        }

        public int SelectedIndex

        {
            get => _cmb.SelectedIndex;
            set
            {
                // Indices at or beyond the item count are ignored rather than passed to the combo.
                if (_cmb.Items.Count > value)
                {
                    _cmb.SelectedIndex = value;
                }
            }
        }

        public string SelectedItem
        {
            get => _cmb.SelectedItem as string;
            set
            {
                // Values not in the list are ignored, leaving the current selection unchanged.
                if (_cmb.Items.Contains(value))
                {
                    _cmb.SelectedItem = value;
                }
            }
        }

        public bool Enabled { get => _cmb.Enabled; set => _cmb.Enabled = value; }
    }
}
