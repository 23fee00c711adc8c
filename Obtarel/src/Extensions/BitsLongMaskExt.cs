/*
 * Tests whether all bits of a mask are set in a 64-bit value.
 */
namespace Obtarel.Extensions
{
  public static partial class BitsExt
  {
    public static bool AreBitsSet(this long value, long mask) => (value & mask) == mask;
  }
}
