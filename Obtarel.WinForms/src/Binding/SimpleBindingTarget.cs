/*
 * Binding target that writes the value into the component's property of that name.
 */
using System.Windows.Forms;

namespace Obtarel.WinForms.Binding
{
	public class SimpleBindingTarget : IBindingTarget
	{
		private readonly IBindableComponent _component;

		public SimpleBindingTarget(IBindableComponent component)
		{
			_component = component;
		}

		public void SetValue(string propertyName, object value)
		{
			PropertyAccessorCache.SetValue(_component, propertyName, value);
		}
	}
}
