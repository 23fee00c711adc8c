/*
 * Extension methods that test, set or clear the bits of a mask in an integer.
 */
namespace Obtarel.Extensions
{
  public static partial class BitsExt
  {
    /// <summary>
    /// IsAnyBitSet is true when the value and mask share at least one bit, so a zero mask always
    /// gives false, while AreBitsSet with a zero mask always gives true.
    /// </summary>
    public static bool IsAnyBitSet(this ushort value, ushort mask) => (value & mask) != 0;

    public static bool IsAnyBitSet(this int value, int mask) => (value & mask) != 0;

    public static bool IsAnyBitSet(this uint value, uint mask) => (value & mask) != 0;

    public static bool IsAnyBitSet(this long value, long mask) => (value & mask) != 0;

    /// <summary>
    /// The ushort operands of | and ~ are promoted to int, hence the cast back; e.g.
    /// ClearBits(0x00FF, 0x000F): ~0x000F is 0xFFFFFFF0, the AND gives 0x00F0, which fits.
    /// </summary>
    public static ushort SetBits(this ushort value, ushort mask) => (ushort)(value | mask);

    public static ushort ClearBits(this ushort value, ushort mask) => (ushort)(value & ~mask);

    public static int SetBits(this int value, int mask) => value | mask;

    public static int ClearBits(this int value, int mask) => value & ~mask;

    public static uint SetBits(this uint value, uint mask) => value | mask;

    public static uint ClearBits(this uint value, uint mask) => value & ~mask;

    public static long SetBits(this long value, long mask) => value | mask;

    public static long ClearBits(this long value, long mask) => value & ~mask;

    public static ulong SetBits(this ulong value, ulong mask) => value | mask;

    public static ulong ClearBits(this ulong value, ulong mask) => value & ~mask;
  }
}
