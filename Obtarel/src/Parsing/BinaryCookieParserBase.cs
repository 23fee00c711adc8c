/*
 * Base of the parsers whose messages start with a fixed cookie and are at least Length bytes
 * long. Parse answers UnsupportedData when the input does not start with the cookie, NotEnoughData
 * while fewer than Length bytes are there, the CRC outcome when the CRC tester (if any) fails, and
 * otherwise what ParseActualData makes of the input, which still starts at the cookie.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Parsing
{
  [CLSCompliant(false)]
  public abstract class BinaryCookieParserBase<Tresult> : IParser<Tresult>
  {
    protected BinaryCookieParserBase(Endian endian)
    {
      Endian = endian;
    }

    public Endian Endian { get; }

    public abstract byte[] CookieBytes { get; }

    /// <summary>
    /// Bytes needed, cookie included, before ParseActualData is called.
    /// </summary>
    public abstract int Length { get; }

    /// <summary>
    /// When true, the last four of the Length bytes are the hex text of the CRC of those before.
    /// </summary>
    public virtual bool EndsWithAsciiCrc => false;

    /// <summary>
    /// When true, the last two of the Length bytes are the CRC of those before, in Endian order.
    /// </summary>
    public virtual bool EndsWithBinaryCrc => false;

    protected virtual ICrcTester CrcTester
    {
      get
      {
        if (EndsWithAsciiCrc)
          return new AsciiCrcTester(0, Length - 4);
        if (EndsWithBinaryCrc)
          return new CrcTester(Endian, 0, Length - 2);
        return null;
      }
    }

    public abstract IParserResult<Tresult> ParseActualData(IIndexable<byte> source);

    public IParserResult<Tresult> Parse(IIndexable<byte> source)
    {
      var cookie = CookieBytes;
      int toCompare = Math.Min(cookie.Length, source.Length);
      for (int i = 0; i < toCompare; i++)
      {
        if (source[i] != cookie[i])
          return ParserResult<Tresult>.UnsupportedData;
      }

      if (source.Length < cookie.Length || source.Length < Length)
        return ParserResult<Tresult>.NotEnoughData;

      var crcTester = CrcTester;
      if (crcTester != null)
      {
        var crcResult = crcTester.CheckCrc(source);
        if (crcResult.Type != ParserResultType.Success)
          return new ParserResult<Tresult>(crcResult.Type, default(Tresult), crcResult.ToString(), Length, null);
      }

      return ParseActualData(source);
    }
  }
}
