/*
 * Stores string-keyed values in a dictionary that the data contract serializer persists, and that
 * can also be read or replaced as JSON text through JavaScriptSerializer. Typed reads use
 * Convert.ChangeType when the stored runtime type differs from the requested one, so a number
 * loaded from JSON can be read as another numeric type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
    [DataContract]
    public class JsonParamsPropertyBag
    {
        [DataMember(Order = 1)]
        private Dictionary<string, object> _dict = new Dictionary<string, object>();

        public object this[string key]
        {
            get { return _dict.GetOrDefault(key); }
            set { _dict[key] = value; }
        }

        public T GetOrDefault<T>(string key, T @default)
        {
            object obj;
            if (_dict.TryGetValue(key, out obj))
            {
                // A key holding null yields default(T), not the caller's fallback; the fallback
                // applies only to missing keys.
                if (obj == null)
                    return default(T);
                if (obj.GetType() != typeof (T))
                    return (T) Convert.ChangeType(obj, typeof (T));
                return (T) obj;
            }
            return @default;
        }

        public bool TryGetValue<T>(string key, out T result)
        {
            object obj;
            if (_dict.TryGetValue(key, out obj))
            {
                // A stored null counts as no value, so this returns false even though the key
                // exists.
                if (obj == null)
                {
                    result = default (T);
                    return false;
                }
                if (obj.GetType() != typeof (T))
                    result = (T) Convert.ChangeType(obj, typeof (T));
                else
                    result = (T) obj;
                return true;
            }
            result = default (T);
            return false;
        }

        internal string AsJson
        {
            get
            {
                return new JavaScriptSerializer().Serialize(_dict);
            }
            set
            {
                if(!value.IsNullOrEmpty())
                {
                    // Text without a leading brace, such as "a":1, becomes {"a":1} so it parses as
                    // an object; the whole dictionary is replaced, not merged.
                    if (!value.StartsWith("{", StringComparison.Ordinal))
                        value = "{" + value + "}";
                    _dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(value);
                }
                else
                    _dict = new Dictionary<string, object>();
            }
        }
    }
}
