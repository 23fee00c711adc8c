using System;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.WinForms.Extensions;
using System.Collections.Generic;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Controls
{
    /// <summary>
    /// Represents DataGridView control for displaying a recording list.
    /// </summary>
    /// <remarks>
    /// This class extends the already existing DataGridView control by adding a CheckBox at the header
    /// for selecting all rows. It is a heavily customised DataGridView.
    /// </remarks>
    /// <remarks>
    /// Main responsibility of this class is to display a RecList.
    /// A second responsibility is to select entries in a Rec-List. Another
    /// controll is responsible for iterating the selected RecList entries.
    /// MVC: Responsibilty Display Model. 
    /// </remarks>
    internal class RecListDataGridView : DataGridView 
    {
        private readonly CheckBox _headerCheckBox;

        /// <summary>
        /// Number of checkboxes that are not associated with an unfinished recording
        /// </summary>
        private int _totalCheckBoxes;
        /// <summary>
        /// Amount of checkboxes that are checked and not associated with an unfinished recording
        /// </summary>
        private int _totalCheckedCheckBoxes;
        private bool _handlingHeaderCheckBoxClick;
        private DataGridViewTriState _columnsWereGeneratedForExtendedRecList = DataGridViewTriState.NotSet;
        private Brush _selectedBrush = new SolidBrush(Color.LightSkyBlue);

        /// <summary>
        /// Initializes a new instance of the <see cref="RecListDataGridView"/> class.
        /// </summary>
        public RecListDataGridView() 
        {
            _headerCheckBox = new CheckBox();
            // Set the size 
            _headerCheckBox.Size = new Size(15, 15);

            // Attach the KeyUp event
            _headerCheckBox.KeyUp += HeaderCheckBox_KeyUp;
            _headerCheckBox.MouseClick += HeaderCheckBox_MouseClick;

            // Add the CheckBox into the DataGridView
            Controls.Add(_headerCheckBox);

            // Properties of the data grid control itself.
            AutoGenerateColumns = false;
            DoubleBuffered = true;
            AllowUserToOrderColumns = true;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            // DataGridView columns cannot be managed in the Visual Designer.
            // => We have to generate them manually.
            if (!this.IsInDesignMode())
            {
                GenerateColumns(false);

                // vertical cell padding propperly to display saved- or pending-download-icons
                RowTemplate.DefaultCellStyle.Padding = new Padding(1, 2, 1, 2);
            }
        }

        /// <summary>
        /// Creates the columns for the data-grid.
        /// </summary>
        /// <param name="extendedRecList">
        /// If true, columns for the extended recording-list are generatedly instead of the standard recording-list columns.
        /// </param>
        private void GenerateColumns(bool extendedRecList)
        {
            if (_columnsWereGeneratedForExtendedRecList == DataGridViewTriState.True && extendedRecList)
            {
                // extended rec list columns have already been generated.
                return;
            }
            if (_columnsWereGeneratedForExtendedRecList == DataGridViewTriState.False && !extendedRecList)
            {
                // standard rec list columns have already been generated.
                return;
            }

            _columnsWereGeneratedForExtendedRecList = extendedRecList ? DataGridViewTriState.True : DataGridViewTriState.False;

            var newColumns = new List<DataGridViewColumn>
            {
                new DataGridViewCheckBoxColumn
                {
                    Name="IsSelected",
                    HeaderText = "        ",
                    ReadOnly=false, 
                    DataPropertyName = "IsSelectedForDownload", 
                    Frozen = true
                },
                TextColumn(Properties.Resources.RecEntryID, "ID"),
                TextColumn(Properties.Resources.RecEntryTorchNumber, "TorchNumber"),
                TextColumn(Properties.Resources.RecEntryStartTime, "StartTime"),
                TextColumn(Properties.Resources.RecEntryStopTime, "StopTime"),
                TextColumn(Properties.Resources.RecEntryDuration, "Duration")
            };
            if (extendedRecList)
            {
                newColumns.Add(TextColumn(Properties.Resources.RecEntryChannelName,   "ChannelName"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryProjectName,  "ProjectName"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryProjectCode,  "ProjectCode"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryProcedureName,  "ProcedureName"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryProcedureCode,  "ProcedureCode"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryWelderName,    "WelderName"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryWelderCode,    "WelderCode"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryMethod,     "Method"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryJobCode,       "JobCode"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryWeldCode,      "WeldCode"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryGas,           "Gas"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryConsumables, "Consumables"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryDirection,    "Direction"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryPosition,     "Position"));
                newColumns.Add(TextColumn(Properties.Resources.RecEntryPass,         "Pass"));
            }
            newColumns.Add(TextColumn(Properties.Resources.RecEntryRecType,     "RecordType"));
            newColumns.Add(TextColumn(Properties.Resources.RecEntryChannelType, "ChannelType"));
            newColumns.Add(TextColumn(Properties.Resources.RecEntryFwBuild,     "FwBuildNumber"));

            var nativeFlagsColumn = TextColumn(Properties.Resources.RecEntryNativeFlags, "RecordFlags");
            nativeFlagsColumn.Width = nativeFlagsColumn.MinimumWidth; // the narrowest allowed; Mono throws below it
            nativeFlagsColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            nativeFlagsColumn.Resizable = DataGridViewTriState.False;
            newColumns.Add(nativeFlagsColumn);

            foreach (var rightAlignedColIdx in new[] { 1, 7 })
            {
                newColumns[rightAlignedColIdx].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            foreach (var centeredColumnIdx in new[] { 2, 3 })
            {
                newColumns[centeredColumnIdx].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            Columns.Clear();
            Columns.AddRange(newColumns.ToArray());
        }

        /// <summary>
        /// Creates a new columne with type DataGridViewTextBoxColumn.
        /// </summary>
        /// <param name="headerTxt">The column's header text.</param>
        /// <param name="propertyName">
        /// The name of the data object's property to which this binding applies.
        /// For the column, it returns the value of the specified property from the object.
        /// </param>
        /// <returns>the created column</returns>
        private static DataGridViewTextBoxColumn TextColumn(string headerTxt, string propertyName)
        {
            return new DataGridViewTextBoxColumn {HeaderText = headerTxt, ReadOnly = true, DataPropertyName = propertyName};
        }

        /// <summary>
        /// Is called from the presenter to set data in the RecListDataGridView.
        /// </summary>
        /// <param name="data">input object containing the RecList</param>
        /// <param name="isRecordListExtended">
        /// Whether to display an extended list of columns for the record list.
        /// If true, some additional columns for the extended recordings are displayed.
        /// </param>
        public void SetRecordListData(BindingSource data, bool isRecordListExtended = false)
        {
            GenerateColumns(isRecordListExtended);
            DataSource = data;
        }

        /// <summary>
        /// Override method OnDataSourceChanged, so that the numbers of rowcount and checkbox <br/>
        /// can be centrally updated.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnDataSourceChanged(EventArgs e)
        {
            _totalCheckBoxes = 0;
            foreach (DataGridViewRow row in Rows)
            {
                if (!IsRecordRowUnfinished(row))
                {
                    _totalCheckBoxes++;
                }
            }
            _totalCheckedCheckBoxes = 0;
            _headerCheckBox.Checked = false;
            base.OnDataSourceChanged(e); 
        }

        protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
        {
            DisableIfUnfinishedRecord(e);

            base.OnCellFormatting(e);
        }

        private void DisableIfUnfinishedRecord(DataGridViewCellFormattingEventArgs e)
        {
            var rowIdx = e.RowIndex;
            var colIdx = e.ColumnIndex;

            if (rowIdx < 0 || colIdx < 0)
            {
                // not a valid cell
                return;
            }

            var recIsUnfinished = IsRecordRowUnfinished(rowIdx);

            // Set fontcolor grey if recording is unfinished
            e.CellStyle.ForeColor = recIsUnfinished ? Color.LightGray : SystemColors.ControlText;


            if (colIdx == 0)
            {
                var rowCheckBox = Rows[rowIdx].Cells[0] as DataGridViewCheckBoxCell;

                if (recIsUnfinished)
                {
                    rowCheckBox.ReadOnly = true;
                    e.Value = false;
                }
                else
                {
                    rowCheckBox.ReadOnly = false;
                }
            }
        }

        private bool IsRecordRowUnfinished(int rowIdx)
        {
            return IsRecordRowUnfinished(Rows[rowIdx]);
        }

        private static bool IsRecordRowUnfinished(DataGridViewRow row)
        {
            var cells = row.Cells;
            if (cells.Count == 0)
            {
                return false;
            }

            var recFlags = cells[cells.Count - 1].Value;
            if (recFlags == null)
            {
                return false;
            }

            var flags = (RecordFlags)recFlags;
            return flags.HasFlag(RecordFlags.IsUnfinished);
        }

        /// <summary>
        /// This event handler is activated when the user clicks on the header CheckBox control. 
        /// </summary>
        private void HeaderCheckBox_MouseClick(object sender, MouseEventArgs e)
        {
            HeaderCheckBoxClick((CheckBox)sender);
        }

        /// <summary>
        /// This event handler is activated when the user pressed a key on the header CheckBox control. 
        /// </summary>
        void HeaderCheckBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                // User pressed the space button while editing/focusing CheckBox in the header
                HeaderCheckBoxClick((CheckBox)sender);
            }
        }

        /// <summary>
        /// This event handler is activated when the user pressed a key on a row CheckBox control. 
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && SelectedRows.Count > 0)
            {
                // User pressed the space button while editing/focusing CheckBox in a row

                // We toggle the current value p for all selected rows.
                // This could be either true or false
                // negate it depending on the status of the first selected row
                bool p = (bool)SelectedRows[0].Cells[0].Value;
                p = !p;

                foreach (DataGridViewRow row in SelectedRows)
                {
                    if (!IsRecordRowUnfinished(row))
                    {
                        row.Cells[0].Value = p;
                    }
                }

                OnCurrentCellDirtyStateChanged(EventArgs.Empty);
            }
            else
            {
                base.OnKeyUp(e);
            }
        }

        /// <summary>
        /// This event handler is called when the value of a cell changes.
        /// </summary>
        protected override void OnCellValueChanged(DataGridViewCellEventArgs e)
        {
            if (!_handlingHeaderCheckBoxClick && e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                RowCheckBoxClick((DataGridViewCheckBoxCell)this[e.ColumnIndex, e.RowIndex]);
            }

            base.OnCellValueChanged(e);
        }

        /// <summary>
        /// This event handler is activated when the user clicks on the row checkbox control.
        /// </summary>
        protected override void OnCurrentCellDirtyStateChanged(EventArgs e)
        {
            //Checkbox is clicked, get new value
            if (CurrentCell is DataGridViewCheckBoxCell)
            {
                CommitEdit(DataGridViewDataErrorContexts.Commit);
            }

            base.OnCurrentCellDirtyStateChanged(e);
        }

        /// <summary>
        /// Override method 'OnCellPainting', so that the position of the header checkbox <br/>
        /// can be centrally updated when painting the cell, and so that the regular updating <br/>
        /// position logic can be skipped, in order to prevent unnecessary flicker.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            var rowIdx = e.RowIndex;
            var colIdx = e.ColumnIndex;

            if (rowIdx == -1 && colIdx == 0)
            {
                ResetHeaderCheckBoxLocation(e.ColumnIndex, e.RowIndex);
            }

            base.OnCellPainting(e);
        }

        /// <summary>
        /// Override method 'OnRowPrePaint', so that the row will be highlighted with <br/>
        /// the selected brush code as given below.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnRowPrePaint(DataGridViewRowPrePaintEventArgs e)
        {
            var rowIdx = e.RowIndex;
            if (rowIdx >= 0)
            {
                var rowIsSelected = (bool)Rows[rowIdx].Cells[0].Value;
                if (rowIsSelected)
                {
                    // Don't paint the regular row background.
                    e.PaintParts &= ~DataGridViewPaintParts.Background;
                    e.PaintParts |= DataGridViewPaintParts.SelectionBackground;

                    var brush = _selectedBrush;
                    var rectangle = new Rectangle(0, e.RowBounds.Top, (Columns.GetColumnsWidth(DataGridViewElementStates.Visible) - HorizontalScrollingOffset + RowHeadersWidth + 1), e.RowBounds.Height);

                    e.Graphics.FillRectangle(brush, rectangle);
                }
            }
            else
                base.OnRowPrePaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _selectedBrush.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Update the position of the header checkbox.
        /// Method belongs to OnEvent 'OnCellPainting'.
        /// </summary>
        /// <param name="columnIdx"></param>
        /// <param name="rowIdx"></param>
        private void ResetHeaderCheckBoxLocation(int columnIdx, int rowIdx)
        {
            // Get the location of the headerCell
            Rectangle headerCellLocation = GetCellDisplayRectangle(columnIdx, rowIdx, true);

            // Set the location of the CheckBox in the center
            var headerCheckBoxLocation = new Point
            {
                X = headerCellLocation.Location.X + (headerCellLocation.Width - _headerCheckBox.Width) / 2 + 1,
                Y = headerCellLocation.Location.Y + (headerCellLocation.Height - _headerCheckBox.Height) / 2 + 1
            };

            _headerCheckBox.Location = headerCheckBoxLocation;
        }

        /// <summary>
        /// Check or uncheck all row-checkboxes controls based on the state of the header CheckBox control.
        /// </summary>
        private void HeaderCheckBoxClick(CheckBox headerCheckBox)
        {
            _handlingHeaderCheckBoxClick = true;

            foreach (DataGridViewRow row in Rows)
            {
                var rowCheckBox = (DataGridViewCheckBoxCell)row.Cells[0];

                if (IsRecordRowUnfinished(row))
                {
                    // don't set unfinished rows to 'selected',
                    // because you can't download them as they are still being recorded.
                    rowCheckBox.Value = false;
                }
                else
                {
                    rowCheckBox.Value = headerCheckBox.Checked;
                }
            }

            RefreshEdit();
            _totalCheckedCheckBoxes = headerCheckBox.Checked ? _totalCheckBoxes : 0;
            _handlingHeaderCheckBoxClick = false;

            // The DataGridView does not automatically repaint itself, so we _have_ to trigger that here.
            // Otherwise, the row-selection will remain invisible until the user scrolls the list.
            Invalidate();

            OnCurrentCellDirtyStateChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Check or uncheck the header CheckBox control based on the states of all the row CheckBox controls.
        /// </summary>
        private void RowCheckBoxClick(DataGridViewCheckBoxCell rowCheckBox)
        {
            if (rowCheckBox != null)
            {
                _totalCheckedCheckBoxes = 0;
                foreach (DataGridViewRow row in Rows)
                {
                    if (!IsRecordRowUnfinished(row) && Equals(row.Cells[0].Value, true))
                    {
                        _totalCheckedCheckBoxes++;
                    }
                }

                if (_totalCheckedCheckBoxes < _totalCheckBoxes)
                {
                    _headerCheckBox.Checked = false;
                }
                else if (_totalCheckedCheckBoxes == _totalCheckBoxes)
                {
                    _headerCheckBox.Checked = true;
                }
            }
        }
    }
}
