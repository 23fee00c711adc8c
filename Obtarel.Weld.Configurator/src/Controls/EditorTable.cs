/*
 * Edits the rows of one master table in a grid bound to the table's binding source, one text
 * column per table column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obtarel.Weld.Configurator.Controls
{
    public class EditorTable : UserControl
    {
        private readonly DataGridView _grid = new Grid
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

        /// <summary>
        /// Under Mono a bound grid swaps its new row for a real one while that row is the current
        /// one: the move this forces cancels the pending item, adds a second one and leaves cells
        /// of removed rows current, which throw later (OnLostFocus). There the item is added
        /// through the binding source and the grid rebuilt before the current cell enters it.
        /// </summary>
        private class Grid : DataGridView
        {
            private static readonly bool RunsOnMono = Type.GetType("Mono.Runtime") != null;

            protected override void OnUserAddedRow(DataGridViewRowEventArgs e)
            {
                var data = DataSource as BindingSource;
                if (!RunsOnMono || data == null)
                {
                    base.OnUserAddedRow(e);
                    return;
                }
                var column = CurrentCellAddress.X;
                data.RaiseListChangedEvents = false;
                data.AddNew();
                data.EndEdit();
                data.RaiseListChangedEvents = true;
                data.ResetBindings(false);
                CurrentCell = Rows[data.Count - 1].Cells[column];
            }
        }
    }
}
