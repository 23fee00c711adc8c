/*
 * Splits one binding list across two grids: items in _selectedItems show on the right and all
 * others on the left. Transfer adds the selected left rows to the set, stopping at
 * TransferItemsCountLimit, and cancel removes the selected right rows. After either, both filtered
 * views are rebuilt and OnSelectedItemsChanged updates the counter and raises
 * SelectedItemsChanged. SetBindingSource has to run before any transfer or before the
 * SelectedItems setter, because those use the views it creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DataGridView = System.Windows.Forms.DataGridView;
using Obtarel.WinForms;
using Obtarel.WinForms.AggregateBinding;
using Obtarel.WinForms.Extensions;
using Obtarel.Weld.Entities;
using Control = System.Windows.Forms.Control;

namespace Obtarel.Weld.Configurator.Controls
{
    public partial class DragDropTablePair : UserControl
    {
        /// <summary>
        /// Defaults to 5 in the parameterless constructor. The int constructor overwrites it after
        /// this() has run.
        /// </summary>
        public int TransferItemsCountLimit { get; set; }
        public DragDropTablePair(int transferItemsCountLimit)
            : this()
        {
            TransferItemsCountLimit = transferItemsCountLimit;
        }

        /// <summary>
        /// Starts with an empty handler, so OnSelectedItemsChanged can raise it without a null
        /// check.
        /// </summary>
        public event Action SelectedItemsChanged = () => { };
        private IBindingList _bindingList;
        /// <summary>
        /// Holds the items chosen for transfer. Membership uses the items' own equality, and an
        /// item added twice is kept only once.
        /// </summary>
        private readonly HashSet<object> _selectedItems = new HashSet<object>();
        private IRefreshableBindingList _nonSelectedView;
        private IRefreshableBindingList _selectedView;

        public DragDropTablePair()
        {
            InitializeComponent();

            TransferItemsCountLimit = 5;

            _allItemsGridView.AutoGenerateColumns = false;
            _allItemsGridView.ShowNumbersInRowHeaders();

            _selectedItemsDataGrid.AutoGenerateColumns = false;
            _selectedItemsDataGrid.ShowNumbersInRowHeaders();

            toolTip.SetToolTip(_btnTransferSelected, "Prepare selected item(s) for transfer (move to the right table).\r\nNOTE: Hold Shift to transfer all items.");
            toolTip.SetToolTip(_btnCancelTransfer, "Cancel sending selected item(s) (move back to the left table).");
        }

        /// <summary>
        /// Stops listening to the previous list before swapping, so changes in a discarded list no
        /// longer trim the selection.
        /// </summary>
        public void SetBindingSource<T>(IBindingList bindingList)
        {
            if (_bindingList != null)
            {
                _bindingList.ListChanged -= _bindingList_ListChanged;
            }

            _bindingList = bindingList;
            // A new source starts with nothing selected.
            _selectedItems.Clear();

            // The two predicates are complements, so each source item matches exactly one of the
            // two grids.
            _nonSelectedView = new FilteredBindingList<T>(bindingList, i => !_selectedItems.Contains(i));
            _allItemsGridView.DataSource = _nonSelectedView;

            _selectedView = new FilteredBindingList<T>(bindingList, IsSelectedItem);
            _selectedItemsDataGrid.DataSource = _selectedView;

            OnSelectedItemsChanged();

            if (_bindingList != null)
            {
                _bindingList.ListChanged += _bindingList_ListChanged;
            }
        }

        private void _bindingList_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Drops chosen items that have left the source list. ToList materialises the matches
            // first, because removing from a HashSet while enumerating it throws.
            _selectedItems.Where(i => !_bindingList.Contains(i))
                            .ToList()
                            .ForEach(i => _selectedItems.Remove(i));

            OnSelectedItemsChanged();
        }

        private bool IsNotSelectedItem<T>(T i)
        {
            return !_selectedItems.Contains(i);
        }

        private bool IsSelectedItem<T>(T i)
        {
            return _selectedItems.Contains(i);
        }

        public void SetDataColumns(IEnumerable<string> colummns)
        {
            // Each grid gets its own column objects, because a column can belong to only one
            // DataGridView.
            _allItemsGridView.Columns.AddRange(CreateTextColumns(colummns));
            _selectedItemsDataGrid.Columns.AddRange(CreateTextColumns(colummns));
        }

        private static DataGridViewTextBoxColumn[] CreateTextColumns(IEnumerable<string> colummns)
        {
            // The header comes from the resource "Table" + name and falls back to the raw name.
            // For example, "Name" looks up "TableName". DataPropertyName binds the column to the
            // property of the same name.
            return colummns.Select(c => new DataGridViewTextBoxColumn()
            {
                HeaderText = Properties.Resources.ResourceManager.GetString("Table" + c) ?? c,
                DataPropertyName = c,
                SortMode = DataGridViewColumnSortMode.Automatic
            }).ToArray();
        }

        public IEnumerable<IConvertibleToTableRow> SelectedItems
        {
            // Returns a snapshot array, and every selected item must implement
            // IConvertibleToTableRow or the cast throws.
            get { return _selectedItems.Cast<IConvertibleToTableRow>().ToArray(); }

            set
            {
                _selectedItems.Clear();
                foreach (var i in value)
                    _selectedItems.Add(i);

                _nonSelectedView.RecreateList();
                _selectedView.RecreateList();

                OnSelectedItemsChanged();
            }
        }

        /// <summary>
        /// Holding Shift when clicking transfers every left row instead of just the selected ones,
        /// and the limit still applies.
        /// </summary>
        private void TransferSelectedItemsButton_Click(object sender, EventArgs e)
        {
            if ((ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                TransferAllItems();
            }
            else
            {
                TransferSelectedItems();
            }
        }

        public void TransferSelectedItems()
        {
            foreach (DataGridViewRow r in _allItemsGridView.SelectedRows)
            {
                // Checked before each add. For example, with a limit of 5 and 3 already chosen,
                // selecting 4 rows moves only 2.
                if (_selectedItems.Count >= TransferItemsCountLimit)
                    break;

                _selectedItems.Add(r.DataBoundItem);
            }

            _nonSelectedView.RecreateList();
            _selectedView.RecreateList();

            OnSelectedItemsChanged();
        }

        public void TransferAllItems()
        {
            // Selecting every left row and then reusing the normal transfer keeps the limit check
            // in one place.
            _allItemsGridView.SelectAll();
            TransferSelectedItems();
        }
        
        /// <summary>
        /// Removing items has no limit, and rows not in the set are ignored.
        /// </summary>
        private void CancelTransferForSelectedItems_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow r in _selectedItemsDataGrid.SelectedRows)
            {
                _selectedItems.Remove(r.DataBoundItem);
            }

            _nonSelectedView.RecreateList();
            _selectedView.RecreateList();

            OnSelectedItemsChanged();
        }

        private void OnSelectedItemsChanged()
        {
            var itemsCount = _selectedItems.Count;

            _lblNumberOfItems.Text = Properties.Resources.ItemsSelectedForTransfer.FormatWith(itemsCount);

            // Salmon means nothing is chosen for transfer; green means at least one item is.
            _panelNumberOfItems.BackColor = itemsCount == 0
                                                ? Color.LightSalmon
                                                : Color.LightGreen;

            SelectedItemsChanged();
        }
    }
}
