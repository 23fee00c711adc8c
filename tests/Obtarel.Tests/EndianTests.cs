/*
 * Reads the fixed bytes 01 to 08 as 16-, 24-, 32- and 64-bit values in both byte orders. It also
 * round-trips negative and float values through a buffer.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Xunit;

namespace Obtarel.Tests
{
  public class EndianTests
  {
    private static readonly IIndexable<byte> Bytes = IIndexableExt.From<byte>(0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08);

    [Fact]
    public void LittleReadsLowestByteFirst()
    {
      Assert.Equal(0x0201, Endian.Little.ToUInt16(Bytes, 0));
      // From offset 1 the four bytes are 02 03 04 05; the little-endian reading puts 05 in the top
      // byte, giving 0x05040302.
      Assert.Equal(0x05040302u, Endian.Little.ToUInt32(Bytes, 1));
      Assert.Equal(0x030201u, (uint)Endian.Little.ToUInt24(Bytes, 0));
      Assert.Equal(0x0807060504030201L, Endian.Little.ToInt64(Bytes, 0));
      Assert.Equal(new byte[] { 0x34, 0x12 }, Endian.Little.GetBytes((ushort)0x1234));
    }

    [Fact]
    public void BigReadsHighestByteFirst()
    {
      Assert.Equal(0x0102, Endian.Big.ToUInt16(Bytes, 0));
      Assert.Equal(0x02030405u, Endian.Big.ToUInt32(Bytes, 1));
      Assert.Equal(0x010203u, (uint)Endian.Big.ToUInt24(Bytes, 0));
      Assert.Equal(0x0102030405060708L, Endian.Big.ToInt64(Bytes, 0));
      Assert.Equal(new byte[] { 0x12, 0x34 }, Endian.Big.GetBytes((ushort)0x1234));
      Assert.Same(Endian.Big, Endian.Instance(Endianness.BigEndian));
    }

    [Fact]
    public void SignedAndFloatValuesSurviveARoundTrip()
    {
      var buffer = new byte[8];
      Endian.Big.CopyBytes(-2, buffer, 0);
      Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, buffer.AsIndexable(0, 4).ToArray());
      Assert.Equal(-2, Endian.Big.ToInt32(buffer.AsIndexable(), 0));
      // -2 in big endian is FF FF FF FE, so its last two bytes at offset 2 read as a 16-bit -2 as
      // well.
      Assert.Equal((short)-2, Endian.Big.ToInt16(buffer.AsIndexable(), 2));

      Endian.Little.CopyBytes(1.5f, buffer, 4);
      Assert.Equal(1.5f, Endian.Little.ToSingle(buffer.AsIndexable(), 4));
      Assert.Equal(1.5f, LittleEndian.ToSingle(buffer, 4));
    }
  }
}
