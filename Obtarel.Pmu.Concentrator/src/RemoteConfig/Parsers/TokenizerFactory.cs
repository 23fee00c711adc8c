/*
 * Builds static lookup tables that tie config section codes, DeviceConfig properties and
 * tokenizers together, all filled once in the static constructor. It finds every concrete
 * IConfigTokenizer in the assembly that declares that interface, creates one instance of each, and
 * indexes them by result type and by code. Property accessors are then derived by matching
 * DeviceConfig property types to tokenizer result types, so they must be built after the tokenizer
 * tables. Callers resolve a received code to its tokenizer and DeviceConfig property, or a config
 * type to the tokenizers that handle it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Remoting.DTOs;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public static class TokenizerFactory
    {
        static TokenizerFactory()
        {
            _tokenizersByType = new Dictionary<Type, List<IConfigTokenizer>>();
            _tokenizersByCode = new Dictionary<int, IConfigTokenizer>();
            _typeByCode = new Dictionary<int, Type>();

            foreach (var type in Assembly.GetAssembly(typeof(IConfigTokenizer)).GetTypes())
            {
                if (type.IsInterface || type.IsAbstract)
                {
                    continue;
                }

                if (!typeof(IConfigTokenizer).IsAssignableFrom(type))
                {
                    continue;
                }

                // we have a tokenizer
                IConfigTokenizer tokenizer = (IConfigTokenizer)Activator.CreateInstance(type);
                int code = tokenizer.Code;
                Type resType = tokenizer.ResultType;

                List<IConfigTokenizer> tokenizers = null;

                if (!_tokenizersByType.TryGetValue(resType, out tokenizers))
                {
                    // Several tokenizers may produce the same result type; both Alvedex layouts
                    // map to AlvedexConfig.
                    _tokenizersByType[resType] = tokenizers = new List<IConfigTokenizer>();
                }

                tokenizers.Add(tokenizer);
                // Codes are expected to be unique: a second tokenizer with the same code
                // overwrites the first here while both stay in the by-type list, and GetTypes
                // gives no set order for which one is kept.
                _tokenizersByCode[code] = tokenizer;
                _typeByCode[code] = resType;
            }

            _propAccessorsByCode = CreateAccessorsByCode();
            _propAccessorsByType = CreateAccessorsByType(_propAccessorsByCode);
        }


        private static Dictionary<int, IPropertyAccessor> CreateAccessorsByCode()
        {
            Dictionary<int, IPropertyAccessor> accessorsByCode = new Dictionary<int, IPropertyAccessor>();

            foreach (PropertyInfo propInfo in typeof(DeviceConfig).GetProperties())
            {
                // Example: a property of type AlvedexConfig matches both Alvedex tokenizers, so
                // codes 0x02 and 0x09 both map to that one property's accessor; properties whose
                // type has no tokenizer are skipped.
                List<IConfigTokenizer> tokenizers = _tokenizersByType.GetOrDefault(propInfo.PropertyType);

                if (tokenizers == null)
                {
                    continue;
                }
                
                foreach (IConfigTokenizer tokenizer in tokenizers)
                {
                    int code = tokenizer.Code;
                    IPropertyAccessor accessor = PropertyAccessorCache.GetAccessor(typeof(DeviceConfig), propInfo.Name);
                    accessorsByCode[code] = accessor;
                }
            }

            return accessorsByCode;
        }

        private static Dictionary<Type, IPropertyAccessor> CreateAccessorsByType(Dictionary<int, IPropertyAccessor> accessorsByCode)
        {
            Dictionary<Type, IPropertyAccessor> accessorsByType = new Dictionary<Type, IPropertyAccessor>();

            // All codes that share a result type were mapped to the same property accessor above,
            // so repeated keys here store that same accessor.
            foreach (var pair in accessorsByCode)
            {
                IConfigTokenizer tokenizer = GetTokenizerByCode(pair.Key);
                accessorsByType[tokenizer.ResultType] = pair.Value;
            }

            return accessorsByType;
        }

        public static IPropertyAccessor GetAccessorByTypeCode(int code)
        {
            return _propAccessorsByCode.GetOrDefault(code);
        }

        public static IPropertyAccessor GetAccessorByMessageType(Type type)
        {
            return _propAccessorsByType.GetOrDefault(type);
        }

        public static IEnumerable<IConfigTokenizer> GetTokenizersByMessageType(Type type, ICapabilities pmuCapabilities)
        {
            var tokenizers = _tokenizersByType.GetOrDefault(type);

            if (tokenizers == null)
            {
                return null;
            }

            // The filter is lazy: SupportsRemoteTokenizer runs on each enumeration, against the
            // capabilities passed in. An unknown type returns null here, unlike
            // GetAllTokenizersByMessageType, which gives an empty sequence.
            var filteredTokenizers =  tokenizers.Where(pmuCapabilities.SupportsRemoteTokenizer);

            return filteredTokenizers;
        }

        public static IEnumerable<IConfigTokenizer> GetAllTokenizersByMessageType(Type type)
        {
            IEnumerable<IConfigTokenizer> tokenizers = _tokenizersByType.GetOrDefault(type);
            return tokenizers ?? Enumerable.Empty<IConfigTokenizer>();
        }

        public static IEnumerable<IConfigTokenizer> GetTokenizersByMessageType<T>(ICapabilities pmuCapabilities)
        {
            return GetTokenizersByMessageType(typeof(T), pmuCapabilities);
        }

        public static IEnumerable<IConfigTokenizer> GetAllTokenizersByMessageType<T>()
        {
            return GetAllTokenizersByMessageType(typeof(T));
        }

        public static Type GetConfigTypeByCode(int code)
        {
            return _typeByCode.GetOrDefault(code);
        }

        public static IConfigTokenizer GetTokenizerByCode(int code)
        {
            return _tokenizersByCode.GetOrDefault(code);
        }
        private static readonly Dictionary<Type, List<IConfigTokenizer>> _tokenizersByType;
        private static readonly Dictionary<int, IConfigTokenizer> _tokenizersByCode;
        private static readonly Dictionary<int, Type> _typeByCode;
        private static readonly Dictionary<int, IPropertyAccessor> _propAccessorsByCode;
        private static readonly Dictionary<Type, IPropertyAccessor> _propAccessorsByType;
    }
}
