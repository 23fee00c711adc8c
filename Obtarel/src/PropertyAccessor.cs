/*
 * Reads and writes one named property of a type through reflection.
 */
using System;
using System.Reflection;

namespace Obtarel
{
  public class PropertyAccessor : IPropertyAccessor
  {
    private readonly PropertyInfo _property;

    public PropertyAccessor(Type type, string property)
    {
      // Public and non-public instance properties are found, but static ones are not. A missing
      // name throws here, at construction, rather than on first use.
      _property = type.GetProperty(property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        ?? throw new PropertyAccessorException("Property \"" + property + "\" does not exist for type " + type + ".");
    }

    public object Get(object target)
    {
      // CanRead is checked on every call, so a property without a getter fails with
      // PropertyAccessorException.
      if (!_property.CanRead) throw new PropertyAccessorException("Property \"" + _property.Name + "\" does not have a get method.");
      return _property.GetValue(target, null);
    }

    public void Set(object target, object value)
    {
      // Likewise, a property without a setter fails here, before SetValue is called.
      if (!_property.CanWrite) throw new PropertyAccessorException("Property \"" + _property.Name + "\" does not have a set method.");
      _property.SetValue(target, value, null);
    }
  }
}
