namespace Obtarel.Pmu.Entities
{
    public static class IFwVersionExt
    {
        /// <summary>
        /// A version a device reported: not missing and with a program version other than 0.
        /// </summary>
        public static bool IsValid(this IFwVersion @this) => @this != null && @this.ProgramFw != 0;

        /// <summary>
        /// The build number as the device sends it: the program version with 0x8000 set for an
        /// unofficial build.
        /// </summary>
        public static int BuildRaw(this IFwVersion @this) => @this.ProgramFw | (@this.IsUnofficial ? 0x8000 : 0);

        /// <summary>
        /// Same fields as FwVersion.Equals; two missing versions are equal.
        /// </summary>
        public static bool IsEqualTo(this IFwVersion @this, IFwVersion other)
        {
            if (@this == null || other == null)
                return @this == null && other == null;
            return @this.Major == other.Major && @this.BootloaderFw == other.BootloaderFw && @this.ProgramFw == other.ProgramFw
                   && @this.IsUnofficial == other.IsUnofficial && @this.Branch == other.Branch;
        }
    }
}
