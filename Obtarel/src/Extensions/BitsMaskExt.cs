/*
 * Tests whether all bits of a mask are set, and sets the bits of a Bits mask.
 */
using System;

namespace Obtarel.Extensions
{
    public static partial class BitsExt
    {
        public static bool AreBitsSet(this byte value, Bits mask) => (value & (uint)mask) == (uint)mask;

        [CLSCompliant(false)]
        public static bool AreBitsSet(this uint value, Bits mask) => (value & (uint)mask) == (uint)mask;

        [CLSCompliant(false)]
        public static bool AreBitsSet(this ushort value, ushort mask) => (value & mask) == mask;

        public static int SetBits(this int value, Bits mask) => value | (int)mask;
    }
}
