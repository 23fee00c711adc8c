/*
 * A pair of conversions between a data property and a control property.
 */
using System;

namespace Obtarel.WinForms.Binding
{
	public interface IBindingProjection<TDataProp, TControlProp>
	{
		Func<TDataProp, TControlProp> DataToControl { get; }
		Func<TControlProp, TDataProp> ControlToData { get; }
	}
}
