/*
 * Shows the given PMU connection entries in a DataGridView bound through a BindingSource, with one
 * row per entry and columns generated from the entry type's public properties.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.ManagementConsole.Forms
{
    /// <summary>
    /// Shows and edits the connection settings of PMUs.
    /// </summary>
    public class PmuConnSettingsForm : Form
    {
        public PmuConnSettingsForm(List<PmuConnDTO> pmus)
        {
            Text = "PMU connection settings";
            ClientSize = new System.Drawing.Size(500, 250);
            Controls.Add(new DataGridView { Dock = DockStyle.Fill, DataSource = new BindingSource { DataSource = pmus } });
        }
    }
}
