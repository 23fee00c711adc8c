/*
 * One live binding that can be switched on and off; both calls return the controller for
 * chaining.
 */
namespace Obtarel.WinForms.Binding
{
	public interface IBindingController
	{
		IBindingController Bind();
		IBindingController RemoveBinding();
	}
}
