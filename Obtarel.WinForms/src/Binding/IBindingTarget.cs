/*
 * Anything that takes a value for a named property, written from the data side only.
 */
namespace Obtarel.WinForms.Binding
{
	public interface IBindingTarget
	{
		void SetValue(string propertyName, object value);
	}
}
