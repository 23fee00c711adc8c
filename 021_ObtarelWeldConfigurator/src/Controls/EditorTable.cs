/*
 * Edits the rows of one master table in a grid bound to the table's binding source, one text
 * column per table column.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obtarel.Weld.Configurator.Controls
{
    public class EditorTable : UserControl
    {
        private readonly DataGridView _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

        public EditorTable(string tableName)
        {
            Name = tableName;
            Controls.Add(_grid);
        }

        public void SetDataColumns(IEnumerable<string> columns)
        {
            _grid.Columns.AddRange(columns.Select(c => new DataGridViewTextBoxColumn
            {
                HeaderText = Properties.Resources.ResourceManager.GetString("Table" + c) ?? c,
                DataPropertyName = c,
                SortMode = DataGridViewColumnSortMode.Automatic
            }).ToArray<DataGridViewColumn>());
        }

        public void SetBindingSource(BindingSource data)
        {
            _grid.DataSource = data;
        }
    }
}
