/*
 * View of the items of a source binding list that pass a filter. It is rebuilt when the
 * source changes and whenever RecreateList is called, for example after the filter's own state
 * has changed. Items can be edited but not added or removed through it.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Obtarel.WinForms.AggregateBinding
{
	public class FilteredBindingList<T> : BindingList<T>, IRefreshableBindingList
	{
		private readonly IBindingList _source;
		private readonly Func<T, bool> _filter;

		public FilteredBindingList(IBindingList source, Func<T, bool> filter)
		{
			_source = source;
			_filter = filter;
			AllowNew = AllowRemove = false;
			RecreateList();
			_source.ListChanged += (sender, e) => RecreateList();
		}

		public void RecreateList()
		{
			RaiseListChangedEvents = false;
			ClearItems();
			foreach (var item in _source.Cast<T>().Where(_filter))
				Add(item);
			RaiseListChangedEvents = true;
			ResetBindings();
		}
	}
}
