/*
 * A derived binding list that can rebuild itself from its source.
 */
using System.ComponentModel;

namespace Obtarel.WinForms.AggregateBinding
{
	public interface IRefreshableBindingList : IBindingList
	{
		void RecreateList();
	}
}
