/*
 * Adapts a prebuilt Windows Forms Binding to IBindingController. Bind adds it to the component's
 * DataBindings and RemoveBinding removes it, using the same Binding instance for both.
 */
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	internal class BindingComponentController : IBindingController
	{
		private readonly IBindableComponent _comp;
		private readonly System.Windows.Forms.Binding _binding;

		public IBindableComponent Component
		{
			get { return _comp; }
		}

		public System.Windows.Forms.Binding Binding
		{
			get { return _binding; }
		}

		public BindingComponentController(IBindableComponent component, System.Windows.Forms.Binding binding)
		{
			_comp = component;
			_binding = binding;
		}

		#region IBindingController Members

		public IBindingController Bind()
		{
			Component.DataBindings.Add(Binding);
			return this;
		}

		public IBindingController RemoveBinding()
		{
			Component.DataBindings.Remove(Binding);
			return this;
		}

		#endregion
	}
}
