/*
 * Holds the two function sets a device reports and compares them by value, so two instances with
 * the same sets are equal.
 */
namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The functions a device has switched on and the functions it supports, as it reports them.
    /// </summary>
    public class DeviceFunctionsInfo
    {
        /// <summary>
        /// Both sets are empty, and the properties have no setters, so one shared instance can
        /// stand for every device that reports nothing.
        /// </summary>
        public static readonly DeviceFunctionsInfo Empty = new DeviceFunctionsInfo(DeviceFunctions.None, DeviceFunctions.None);

        public DeviceFunctionsInfo(DeviceFunctions activeFunctions, DeviceFunctions supportedFunctions)
        {
            ActiveFunctions = activeFunctions;
            SupportedFunctions = supportedFunctions;
        }

        public DeviceFunctions ActiveFunctions { get; }
        public DeviceFunctions SupportedFunctions { get; }

        public override bool Equals(object obj)
        {
            var other = obj as DeviceFunctionsInfo;
            return other != null && other.ActiveFunctions == ActiveFunctions && other.SupportedFunctions == SupportedFunctions;
        }

        /// <summary>
        /// Active is multiplied by 31 before the XOR so swapped sets hash apart: active 1,
        /// supported 2 gives 31 ^ 2 = 29, while active 2, supported 1 gives 62 ^ 1 = 63.
        /// </summary>
        public override int GetHashCode() => (int)ActiveFunctions * 31 ^ (int)SupportedFunctions;

        public override string ToString() => $"Active: {ActiveFunctions}, Supported: {SupportedFunctions}";
    }
}
