/*
 * A Windows Forms Binding whose Format and Parse go through the given projections. A null
 * projection leaves that direction to the default formatting of Binding.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	public class ProjectedBinding<TDataProp, TControlProp> : System.Windows.Forms.Binding
	{
		/// <summary>
		/// Converts with Convert.ChangeType in the current culture, so a double 2.5 bound to a
		/// string property becomes "2,5" under a culture with a decimal comma.
		/// </summary>
		public static readonly Func<TDataProp, TControlProp> DefaultDataToControlConversion =
			v => (TControlProp)Convert.ChangeType(v, typeof(TControlProp), CultureInfo.CurrentCulture);

		public static readonly Func<TControlProp, TDataProp> DefaultControlToDataConversion =
			v => (TDataProp)Convert.ChangeType(v, typeof(TDataProp), CultureInfo.CurrentCulture);

		private readonly Func<TDataProp, TControlProp> _dataToControl;
		private readonly Func<TControlProp, TDataProp> _controlToData;

		/// <summary>
		/// Passes formattingEnabled as true to the base Binding, so its own formatting and parsing
		/// stay on for this binding.
		/// </summary>
		public ProjectedBinding(string propertyName, IBindableComponent component, object dataSource, string dataMember,
			Func<TDataProp, TControlProp> dataToControl, Func<TControlProp, TDataProp> controlToData, DataSourceUpdateMode updateMode)
			: base(propertyName, dataSource, dataMember, true, updateMode)
		{
			_dataToControl = dataToControl;
			_controlToData = controlToData;
		}

		protected override void OnFormat(ConvertEventArgs e)
		{
			base.OnFormat(e);
			// The projection takes e.Value as left by base.OnFormat, which raises the Format
			// event, so handlers of that event run before it.
			if (_dataToControl != null)
				e.Value = _dataToControl((TDataProp)e.Value);
		}

		protected override void OnParse(ConvertEventArgs e)
		{
			base.OnParse(e);
			// Mirrors OnFormat: Parse handlers run first, then the value is cast to TControlProp
			// and projected back to the data type.
			if (_controlToData != null)
				e.Value = _controlToData((TControlProp)e.Value);
		}
	}
}
