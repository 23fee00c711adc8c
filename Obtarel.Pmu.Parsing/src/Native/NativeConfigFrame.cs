using System.Runtime.InteropServices;

namespace Obtarel.Pmu.Parsing.Native
{
    /// <summary>
    /// A device configuration as it lies in memory: the time base word, then one unit word per
    /// phasor (low 24 bits scaling, bit 31 set for a current).
    /// </summary>
    [System.CLSCompliant(false)]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NativeConfigFrame
    {
        public uint timebase;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] phunit;

        public uint[] GetPhaseUnits()
        {
            return phunit;
        }
    }
}
