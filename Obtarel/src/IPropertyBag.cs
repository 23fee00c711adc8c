/*
 * Declares read-only access to an object's values by string name.
 */
namespace Obtarel
{
	public interface IPropertyBag
	{
		object this[string name] { get; }
	}
}
