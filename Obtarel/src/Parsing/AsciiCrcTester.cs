/*
 * Checks a CRC-CCITT written as four hexadecimal characters right after the checked data: the CRC
 * of length bytes from start is compared with the text at start + length.
 */
using System;
using Obtarel.Checksums;
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  [CLSCompliant(false)]
  public class AsciiCrcTester : ICrcTester
  {
    private readonly int _start;
    private readonly int _length;

    public AsciiCrcTester(int start, int length)
    {
      _start = start;
      _length = length;
    }

    public CrcResult CheckCrc(IIndexable<byte> data)
    {
      int crcOffset = _start + _length;
      if (data.Length < crcOffset + 4)
        return CrcResult.NotEnoughData;
      return new CrcResult(CrcCCITT.Calculate(data, _start, _length), data.ToHexUInt16(crcOffset));
    }
  }
}
