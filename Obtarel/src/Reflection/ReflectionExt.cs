/*
 * Reads a property of an object by name, through the cached property accessors.
 */
namespace Obtarel.Reflection
{
  public static partial class ReflectionExt
  {
    public static object GetProperty(this object obj, string propertyName) => PropertyAccessorCache.GetValue(obj, propertyName);
  }
}
