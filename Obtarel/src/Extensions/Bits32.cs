/*
 * Names each of the 32 bits of an int as a flag, with Nil meaning no bits are set.
 */
using System;

namespace Obtarel.Extensions
{
  [Flags]
  [CLSCompliant(false)]
  public enum Bits32 : int
  {
    Nil = 0, //default

    Bit00 = 1 << 0,
    Bit01 = 1 << 1,
    Bit02 = 1 << 2,
    Bit03 = 1 << 3,
    Bit04 = 1 << 4,
    Bit05 = 1 << 5,
    Bit06 = 1 << 6,
    Bit07 = 1 << 7,
    Bit08 = 1 << 8,
    Bit09 = 1 << 9,
    Bit10 = 1 << 10,
    Bit11 = 1 << 11,
    Bit12 = 1 << 12,
    Bit13 = 1 << 13,
    Bit14 = 1 << 14,
    Bit15 = 1 << 15,
    Bit16 = 1 << 16,
    Bit17 = 1 << 17,
    Bit18 = 1 << 18,
    Bit19 = 1 << 19,

    Bit20 = 1 << 20,
    Bit21 = 1 << 21,
    Bit22 = 1 << 22,
    Bit23 = 1 << 23,
    Bit24 = 1 << 24,
    Bit25 = 1 << 25,
    Bit26 = 1 << 26,
    Bit27 = 1 << 27,
    Bit28 = 1 << 28,
    Bit29 = 1 << 29,

    Bit30 = 1 << 30,
    /// <summary>
    /// Because the underlying type is int, 1 &lt;&lt; 31 sets the sign bit, so Bit31 equals
    /// int.MinValue, which is -2147483648.
    /// </summary>
    Bit31 = 1 << 31,
  }
}
