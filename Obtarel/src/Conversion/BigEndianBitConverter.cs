/*
 * Converts values to and from bytes with the most significant byte first, as the big-endian form
 * of the Endian base.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Conversion
{
  public sealed class BigEndianBitConverter : Endian
  {
    public sealed override Endianness Endianness => Endianness.BigEndian;

    public sealed override bool IsLittleEndian() => false;

    protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index)
    {
      // the lowest byte goes last: 0x1234 in two bytes gives 12 34
      for (int i = bytes - 1; i >= 0; i--)
      {
        // Only the low `bytes` bytes of value are written, and higher bits are dropped. For a
        // short -2 in two bytes, the output is FF FE.
        buffer[index + i] = (byte)(value & 0xFF);
        value >>= 8;
      }
    }

    protected override void CopyBytesImpl(long value, int bytes, IList<byte> buffer, int index)
    {
      for (int i = bytes - 1; i >= 0; i--)
      {
        buffer[index + i] = (byte)(value & 0xFF);
        value >>= 8;
      }
    }

    protected override void AppendBytesImpl(long value, int bytes, IList<byte> buffer)
    {
      // Shifting by 8*i picks byte i counted from the top. For 0x1234 in two bytes, i=1 gives 12
      // and then i=0 gives 34, the same order CopyBytesImpl writes.
      for (int i = bytes - 1; i >= 0; i--)
        buffer.Add((byte)(value >> (8 * i)));
    }

    protected override long FromBytes(IIndexable<byte> buffer, int startIndex, int bytesToConvert)
    {
      long returnValue = 0;
      // Each byte shifts the total left by 8 and fills the low byte, so bytes 12 34 give 0x12 and
      // then 0x1234. Below eight bytes the result is never negative, and callers narrow it to
      // restore the sign.
      for (int i = 0; i < bytesToConvert; i++)
        returnValue = returnValue << 8 | buffer[startIndex + i];
      return returnValue;
    }

    /// <summary>
    /// The same loop with long indexes, for sources longer than the int range.
    /// </summary>
    protected override long FromBytes(ILargeIndexable<byte> buffer, long startIndex, long bytesToConvert)
    {
      long returnValue = 0;
      for (long i = 0; i < bytesToConvert; i++)
        returnValue = returnValue << 8 | buffer[startIndex + i];
      return returnValue;
    }
  }
}
