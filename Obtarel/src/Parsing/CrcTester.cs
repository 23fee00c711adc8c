/*
 * Checks a binary CRC-CCITT: the CRC of length bytes from start is compared with the two bytes
 * stored at crcOffset (right after the data unless given), read in the given byte order.
 */
using System;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Parsing
{
  [CLSCompliant(false)]
  public class CrcTester : ICrcTester
  {
    private readonly Endian _endian;
    private readonly int _start;
    private readonly int _length;
    private readonly int _crcOffset;

    public CrcTester(Endian endian, int start, int length)
      : this(endian, start, length, start + length)
    {
    }

    public CrcTester(Endian endian, int start, int length, int crcOffset)
    {
      _endian = endian;
      _start = start;
      _length = length;
      _crcOffset = crcOffset;
    }

    public CrcResult CheckCrc(IIndexable<byte> data) => CheckCrc(_endian, data, _crcOffset, _start, _length);

    public static CrcResult CheckCrc(Endian endian, IIndexable<byte> data, int crcOffset, int start, int length)
    {
      if (data.Length < Math.Max(start + length, crcOffset + 2))
        return CrcResult.NotEnoughData;
      return new CrcResult(CrcCCITT.Calculate(data, start, length), endian.ToUInt16(data, crcOffset));
    }
  }
}
