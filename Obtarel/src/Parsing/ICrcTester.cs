/*
 * Checks the checksum of a byte sequence and returns a CrcResult, in int-indexed and long-indexed
 * forms.
 */
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  [System.CLSCompliant(false)]
  public interface ICrcTester
  {
    CrcResult CheckCrc(IIndexable<byte> data);
  }

  [System.CLSCompliant(false)]
  public interface ILargeCrcTester
  {
    CrcResult CheckCrc(ILargeIndexable<byte> data);
  }
}
