/*
 * Checks CRC-CCITT against one known value in three ways: over a whole array, over a slice, and in
 * steps. It then checks two users of that CRC. One is a small ASCII cookie parser whose result
 * types split into success, waiting for more data, and two kinds of rejection. The other is a
 * binary CrcTester.
 */
using System.Text;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Xunit;

namespace Obtarel.Tests
{
  public class ChecksumAndParserTests
  {
    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    [Fact]
    public void CrcCcittGivesTheCheckValue()
    {
      // The slice (2, 9) skips "xx", and the second Update takes 5 bytes from offset 2 of
      // "--56789", so all three calls cover "123456789".
      Assert.Equal(0x29B1, CrcCCITT.Calculate(Ascii("123456789")));
      Assert.Equal(0x29B1, CrcCCITT.Calculate(Ascii("xx123456789").AsIndexable(), 2, 9));

      var crc = new CrcCCITT();
      crc.Update(Ascii("1234"));
      crc.Update(Ascii("--56789"), 2, 5);
      Assert.Equal(0x29B1, crc.Value);
    }

    /// <summary>
    /// "PING" followed by two hex digits and the hex CRC of the six bytes before it.
    /// </summary>
    private class PingParser : AsciiCookieParserBase<byte>
    {
      public PingParser() : base(Endian.Little) { }

      public override string Cookie => "PING";

      /// <summary>
      /// 4 cookie characters, 2 hex digits of value and 4 hex digits of CRC make 10. The trailing
      /// "rest" in Message shows that NextOffset stops there.
      /// </summary>
      public override int Length => 10;

      public override bool EndsWithAsciiCrc => true;

      public override IParserResult<byte> ParseActualData(IIndexable<byte> source) =>
        new ParserResult<byte>(source.ToHexByte(4), Length);
    }

    private static IIndexable<byte> Message(string body) =>
      Ascii(body + CrcCCITT.Calculate(Ascii(body)).ToString("X4") + "rest").AsIndexable();

    [Fact]
    public void CookieParserReadsAGoodMessage()
    {
      var result = new PingParser().Parse(Message("PING2A"));
      Assert.Equal(ParserResultType.Success, result.Type);
      Assert.Equal(0x2A, result.Value);
      Assert.Equal(10, result.NextOffset);
    }

    [Fact]
    public void CookieParserWaitsForShortInputAndRejectsCorruptedOrForeignInput()
    {
      Assert.Equal(ParserResultType.NotEnoughData, new PingParser().Parse(Ascii("PI").AsIndexable()).Type);
      Assert.Equal(ParserResultType.NotEnoughData, new PingParser().Parse(Message("PING2A").Take(9)).Type);

      var corrupted = Message("PING2A").ToArray();
      // This turns "2A" into "2B" while keeping the CRC of "2A", so the bytes are complete but do
      // not match.
      corrupted[5] = (byte)'B';
      var result = new PingParser().Parse(corrupted.AsIndexable());
      Assert.Equal(ParserResultType.CrcError, result.Type);
      Assert.True(result.Type.IsError());

      Assert.Equal(ParserResultType.UnsupportedData, new PingParser().Parse(Message("PONG2A")).Type);
    }

    [Fact]
    public void BinaryCrcTesterReadsTheCrcInItsByteOrder()
    {
      var data = new byte[] { 1, 2, 4, 0, 0 };
      Endian.Big.CopyBytes(CrcCCITT.Calculate(data, 0, 3), data, 3);
      Assert.Equal(ParserResultType.Success, new CrcTester(Endian.Big, 0, 3).CheckCrc(data.AsIndexable()).Type);
      // The same two bytes read in the other order give CrcError. With a covered length of 4, the
      // CRC would need bytes 4 and 5 of a 5-byte array, so the result is NotEnoughData.
      Assert.Equal(ParserResultType.CrcError, new CrcTester(Endian.Little, 0, 3).CheckCrc(data.AsIndexable()).Type);
      Assert.Equal(ParserResultType.NotEnoughData, new CrcTester(Endian.Big, 0, 4).CheckCrc(data.AsIndexable()).Type);
    }
  }
}
