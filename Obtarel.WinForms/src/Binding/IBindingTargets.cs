/*
 * The components or targets picked by BindingDefinition.To; Using binds them all with one info.
 */
namespace Obtarel.WinForms.Binding
{
	public interface IBindingTargets
	{
		BindingDefinition Using(IBindingInfo info);
	}
}
