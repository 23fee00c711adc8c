/*
 * Reads and writes property values by name through IPropertyAccessor objects. One accessor is
 * built per type and property name on first use and kept in a static dictionary. GetValue,
 * SetValue and GetDelegate's delegate all go through GetAccessor with the target's run-time type.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Obtarel
{
    public static class PropertyAccessorCache
    {
        /// <summary>
        /// Keyed by type and name together, so same-named properties on different types get
        /// separate accessors; entries are never removed.
        /// </summary>
        private static Dictionary<Tuple<Type, string>, IPropertyAccessor> _dictionary =
          new Dictionary<Tuple<Type, string>, IPropertyAccessor>();

        public static IPropertyAccessor GetAccessor(Type type, string property)
        {
            var key = new Tuple<Type, string>(type, property);

            IPropertyAccessor accessor;
            lock (_dictionary)
            {
                if (!_dictionary.TryGetValue(key, out accessor))
                {
                    accessor = new PropertyAccessor(type, property);
                    _dictionary[key] = accessor;
                }
            }
            return accessor;
        }
        public static object GetValue(object target, string property)
        {
            // Uses the run-time type, so a null target throws before any lookup.
            return GetAccessor(target.GetType(), property).Get(target);
        }

        public static void SetValue(object target, string property, object value)
        {
            GetAccessor(target.GetType(), property).Set(target, value);
        }

        public static Func<T> GetDelegate<T>(object instance, string property)
        {
            // Each call looks the value up again, returning the property's current value.
            return () => (T)GetValue(instance, property);
        }
    }
}
