/*
 * A bit mask of up to 32 bits; values are cast from their masks, e.g. (Bits)0x20.
 */
using System;

namespace Obtarel.Extensions
{
    [Flags]
    [CLSCompliant(false)]
    public enum Bits : uint
    {
        Nil = 0,
        Bit31 = 1u << 31,
    }
}
