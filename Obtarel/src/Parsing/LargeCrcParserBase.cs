/*
 * Base of the parsers of fixed-length blocks in long-indexed sources. Parse answers NotEnoughData
 * while fewer than Length bytes are there, CrcError when EndsWithBinaryCrc is set and the last two
 * of the Length bytes (in Endian order) are not the CRC-CCITT of those before, and otherwise what
 * ParseActualData makes of the block.
 */
using System;
using System.Linq;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Parsing
{
  [CLSCompliant(false)]
  public abstract class LargeCrcParserBase<Tresult> : ILargeParser<Tresult>
  {
    protected LargeCrcParserBase(Endian endian)
    {
      Endian = endian;
    }

    public Endian Endian { get; }

    /// <summary>
    /// Bytes of the block, CRC included.
    /// </summary>
    protected abstract long Length { get; }

    public virtual bool EndsWithBinaryCrc => false;

    public abstract ILargeParserResult<Tresult> ParseActualData(ILargeIndexable<byte> source);

    public ILargeParserResult<Tresult> Parse(ILargeIndexable<byte> source)
    {
      if (source.Length < Length)
        return new LargeParserResult<Tresult>(ParserResultType.NotEnoughData, "Not enough data");

      if (EndsWithBinaryCrc)
      {
        var crc = new CrcCCITT();
        crc.Update(source.Take((int)(Length - 2)).ToArray());
        var received = Endian.ToUInt16(source, Length - 2);
        if (crc.Value != received)
          return new LargeParserResult<Tresult>(ParserResultType.CrcError, new CrcResult(crc.Value, received).ToString());
      }

      return ParseActualData(source);
    }
  }
}
