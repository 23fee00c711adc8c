/*
 * Byte order choice: least significant byte first, or most significant byte first.
 */
namespace Obtarel.Conversion
{
  public enum Endianness
  {
    LittleEndian,
    BigEndian
  }
}
