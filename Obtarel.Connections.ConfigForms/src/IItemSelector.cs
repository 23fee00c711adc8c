/*
 * Uniform string-list access over a combo, a text box or nothing, with selection and enabled
 * state.
 */
using System.Collections.Generic;

namespace Obtarel.Connections.ConfigForms
{
    public interface IItemSelector
    {
        IEnumerable<string> Items { get; set; }
        int SelectedIndex { get; set; }
        string SelectedItem { get; set; }
        bool Enabled { get; set; }
    }
}
