/*
 * Binds a data property to an IBindingTarget in one direction only, from data to target. Bind
 * pushes the current value at once, then listens for PropertyChanged. Each change to DataMember is
 * read through a cached property accessor, projected with DataToControlProjection and written to
 * the target's PropertyName. RemoveBinding stops listening.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Obtarel.Core;

namespace Obtarel.WinForms.Binding
{
	internal class BindingTargetController<TDataProp, TControlProp> : IBindingController
	{
		private BindingInfo<TDataProp, TControlProp> _bInfo;
		private readonly IBindingTarget _target;
		private INotifyPropertyChanged _notifier;
		private IPropertyAccessor _getter;

		public BindingInfo<TDataProp, TControlProp> BindingInfo
		{
			get { return _bInfo; }
		}

		public IBindingTarget Target
		{
			get { return _target; }
		}

		public INotifyPropertyChanged Notifier
		{
			get { return _notifier; }
			set
			{
				_notifier = value;
			}
		}

		private void notifier_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != BindingInfo.DataMember)
				return;

			// The value read is cast to TDataProp, so a null value with a non-nullable value-type
			// TDataProp throws.
			Target.SetValue(BindingInfo.PropertyName,
				BindingInfo.DataToControlProjection((TDataProp)_getter.Get(Notifier)));
		}

		public BindingTargetController(IBindingTarget target, BindingInfo<TDataProp, TControlProp> bInfo, INotifyPropertyChanged notifier)
		{
			_notifier = notifier;
			_bInfo = bInfo;
			_target = target;

			// The accessor is looked up on the notifier's runtime type, so DataMember must name a
			// property of that type.
			_getter = PropertyAccessorCache.GetAccessor(Notifier.GetType(), BindingInfo.DataMember);
		}

		#region IBindingController Members

		public IBindingController Bind()
		{
			notifier_PropertyChanged(this, new PropertyChangedEventArgs(BindingInfo.DataMember));
			Notifier.PropertyChanged += notifier_PropertyChanged;
			return this;
		}

		public IBindingController RemoveBinding()
		{
			Notifier.PropertyChanged -= notifier_PropertyChanged;
			return this;
		}

		#endregion
	}
}
