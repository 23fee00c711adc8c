/*
 * ProjectedBinding over a notifying source whose changes may come from any thread: a change of
 * the data member is read into the control on the control's own thread.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	public class SyncProjectedBinding<TDataProp, TControlProp> : ProjectedBinding<TDataProp, TControlProp>
	{
		public SyncProjectedBinding(string propertyName, IBindableComponent component, INotifyPropertyChanged dataSource, string dataMember,
			Func<TDataProp, TControlProp> dataToControl, Func<TControlProp, TDataProp> controlToData, DataSourceUpdateMode updateMode)
			: base(propertyName, component, dataSource, dataMember, dataToControl, controlToData, updateMode)
		{
			dataSource.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName != dataMember)
					return;
				var control = component as Control;
				if (control != null && control.IsHandleCreated && control.InvokeRequired)
					control.BeginInvoke(new Action(ReadValue));
			};
		}
	}
}
