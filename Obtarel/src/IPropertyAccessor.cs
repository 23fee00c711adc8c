namespace Obtarel
{
	/// <summary>
	/// Reads and writes a property of an arbitrary object without static typing; values are boxed
	/// as object.
	/// </summary>
	public interface IPropertyAccessor
	{
		/// <summary>
		/// Reads a Property
		/// </summary>
		/// <param name="target">The object from which to read it.</param>
		object Get(object target);

		/// <summary>
		/// Sets a property.
		/// Note that will break if the target property is a value type
		/// </summary>
		/// <param name="target">The object on which to set it</param>
		/// <param name="value">The value to which to set it</param>
		void Set(object target, object value);
	}
}
