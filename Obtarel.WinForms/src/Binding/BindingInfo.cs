/*
 * Describes one binding between a data member and a control property, with projections that
 * convert values each way and a DataSourceUpdateMode. GetController turns it into a controller.
 * For a bindable component it builds a ProjectedBinding, or a SyncProjectedBinding when the source
 * implements INotifyPropertyChanged, wrapped in a BindingComponentController. For an
 * IBindingTarget it builds a one-way BindingTargetController.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	public class BindingInfo<TDataProp, TControlProp> : IBindingInfo
	{
		private readonly string _propertName;
		private readonly string _dataMember;
		private readonly Func<TDataProp, TControlProp> _dataToControl;
		private readonly Func<TControlProp, TDataProp> _controlToData;
		private readonly DataSourceUpdateMode _updateMode;

		public string PropertyName
		{
			get { return _propertName; }
		}

		public string DataMember
		{
			get { return _dataMember; }
		}

		public Func<TDataProp, TControlProp> DataToControlProjection
		{
			get { return _dataToControl; }
		}

		/// <summary>
		/// The default value passed to Parse events.
		/// </summary>
		public Func<TControlProp, TDataProp> ControlToDataProjection
		{
			get { return _controlToData; }
		}

		public DataSourceUpdateMode UpdateMode
		{
			get { return _updateMode; }
		}

		public BindingInfo(string dataMember, string propertyName, Func<TDataProp, TControlProp> dataToControl, Func<TControlProp, TDataProp> controlToData, DataSourceUpdateMode updateMode)
		{
			_updateMode = updateMode;
			_propertName = propertyName;
			_dataMember = dataMember;
			// A missing data-to-control projection falls back to the default conversion. The
			// control-to-data default applies only when both projections are missing. For example,
			// BindingInfo("Count", "Text") gets both defaults, while BindingInfo("Count", "Text",
			// c => c.ToString()) keeps a null control-to-data projection.
			_dataToControl = dataToControl ?? ProjectedBinding<TDataProp, TControlProp>.DefaultDataToControlConversion;
			_controlToData = controlToData;

			if (dataToControl == null && controlToData == null)
				_controlToData = ProjectedBinding<TDataProp, TControlProp>.DefaultControlToDataConversion;
		}

		/// <summary>
		/// Without an explicit mode, OnPropertyChanged is passed on.
		/// </summary>
		public BindingInfo(string dataMember, string propertyName, Func<TDataProp, TControlProp> dataToControl, Func<TControlProp, TDataProp> controlToData)
			: this(dataMember, propertyName, dataToControl, controlToData, DataSourceUpdateMode.OnPropertyChanged)
		{
		}

		/// <summary>
		/// map is dereferenced at once, so null throws. Its two projections go through the same
		/// defaulting rule as the other constructors.
		/// </summary>
		public BindingInfo(string dataMember, string propertyName, IBindingProjection<TDataProp, TControlProp> map)
			: this(dataMember, propertyName, 
				map.DataToControl, 
				map.ControlToData, 
				DataSourceUpdateMode.OnPropertyChanged)
		{
		}

		public BindingInfo(string dataMember, string propertyName, Func<TDataProp, TControlProp> dataToControl)
			: this(dataMember, propertyName, dataToControl, null)
		{
		}

		public BindingInfo(string dataMember, string propertyName)
			: this(dataMember, propertyName, null, null)
		{
		}

		#region IBindingInfo Members

		public IBindingController GetController(IBindableComponent comp, object dataSource)
		{
			System.Windows.Forms.Binding b;
			// The choice depends on the runtime type of dataSource, so one BindingInfo can serve
			// both notifying and plain sources.
			if (dataSource is System.ComponentModel.INotifyPropertyChanged)
				b = new SyncProjectedBinding<TDataProp, TControlProp>(PropertyName, comp, (System.ComponentModel.INotifyPropertyChanged)dataSource,
					DataMember, DataToControlProjection, ControlToDataProjection, UpdateMode);
			else
				b = new ProjectedBinding<TDataProp, TControlProp>(PropertyName, comp, dataSource,
					DataMember, DataToControlProjection, ControlToDataProjection, UpdateMode);

			return new BindingComponentController(comp, b);
		}

		public IBindingController GetController(IBindingTarget target, object dataSource)
		{
			if (dataSource is System.ComponentModel.INotifyPropertyChanged)
				return new BindingTargetController<TDataProp, TControlProp>(target, this, (System.ComponentModel.INotifyPropertyChanged)dataSource);
			// A target has no other way to learn of changes, so a source without
			// INotifyPropertyChanged is refused with InvalidOperationException.
			throw new InvalidOperationException("Data source must implement INotifyPropertyChanged in order to be used with a simple IBindingTarget");
		}

		#endregion

		[Conditional("DEBUG")]
		private void VerifyProperty(object obj, string propertyName)
		{
			var t = obj.GetType();
			if (t.GetProperty(propertyName) == null)
			{
				String.Format("{0} is not a public property of {1}.", propertyName, t.FullName);
			}
		}
	}
}
