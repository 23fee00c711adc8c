/*
 * BindingList over the given items that a grid can sort by clicking a column header. A list is
 * wrapped as it is, so changes reach it; other sequences are copied.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Obtarel.WinForms.Components
{
	public class SortableBindingList<T> : BindingList<T>
	{
		private bool _isSorted;
		private PropertyDescriptor _sortProperty;
		private ListSortDirection _sortDirection;

		public SortableBindingList(IEnumerable<T> items)
			: base(items as IList<T> ?? items.ToList())
		{
		}

		protected override bool SupportsSortingCore => true;
		protected override bool IsSortedCore => _isSorted;
		protected override PropertyDescriptor SortPropertyCore => _sortProperty;
		protected override ListSortDirection SortDirectionCore => _sortDirection;

		protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
		{
			var sorted = direction == ListSortDirection.Ascending
				? Items.OrderBy(item => prop.GetValue(item)).ToList()
				: Items.OrderByDescending(item => prop.GetValue(item)).ToList();
			Items.Clear();
			foreach (var item in sorted)
				Items.Add(item);

			_sortProperty = prop;
			_sortDirection = direction;
			_isSorted = true;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		protected override void RemoveSortCore()
		{
			_isSorted = false;
		}
	}
}
