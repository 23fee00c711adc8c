using System;
using System.Runtime.CompilerServices;

namespace Obtarel.Conversion {

    /// <summary>
    /// Converts between an enum and its int code without boxing, by rebinding one int-to-int method
    /// under the enum's delegate types.
    /// </summary>
    public class FastEnumConverter<TEnum> {

        private static int Identity(int x) { return x; }

        /// <summary>
        /// CreateDelegate accepts Identity's method only when TEnum is signature-compatible with
        /// int; Mono refuses the rebinding even then, so a boxing conversion stands in.
        /// </summary>
        private static System.Func<int, TEnum> CreateIntToEnumDelegate() {
            var f = new Func<int, int>(Identity);
            try { return System.Delegate.CreateDelegate(typeof(Func<int, TEnum>), f.Method) as Func<int, TEnum>; }
            catch (ArgumentException) { return x => (TEnum)Enum.ToObject(typeof(TEnum), x); }
        }

        private static System.Func<TEnum, int> CreateEnumToIntDelegate() {
            var f = new Func<int, int>(Identity);
            try { return System.Delegate.CreateDelegate(typeof(Func<TEnum, int>), f.Method) as Func<TEnum, int>; }
            catch (ArgumentException) { return e => Convert.ToInt32(e); }
        }

        /// <summary>
        /// Created once per closed TEnum and reused on every call.
        /// </summary>
        public static readonly Func<int, TEnum> IntToEnum = CreateIntToEnumDelegate();

        public static readonly Func<TEnum, int> EnumToInt = CreateEnumToIntDelegate();

        /// <summary>
        /// An enum backed by long keeps its bits above 31 only when it passes through long.
        /// </summary>
        public static readonly bool IsLong = typeof(TEnum).IsEnum && Enum.GetUnderlyingType(typeof(TEnum)) == typeof(long);

        public static readonly Func<TEnum, long> EnumToLong = e => Convert.ToInt64(e);

        public static readonly Func<long, TEnum> LongToEnum = x => (TEnum)Enum.ToObject(typeof(TEnum), x);
    }
}
