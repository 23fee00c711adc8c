/*
 * Describes a binding and builds its controller for a bindable component or for a plain target.
 */
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	public interface IBindingInfo
	{
		IBindingController GetController(IBindableComponent comp, object dataSource);
		IBindingController GetController(IBindingTarget target, object dataSource);
	}
}
