/*
 * Extension methods on IP addresses.
 */
using System.Net;

namespace Obtarel.Extensions
{
  public static partial class IPAddressExt
  {
    /// <summary>
    /// True when both addresses give the same network under the subnet mask.
    /// </summary>
    public static bool IsInSameSubnet(this IPAddress address, IPAddress other, IPAddress subnetMask)
    {
      var a = address.GetAddressBytes();
      var b = other.GetAddressBytes();
      var mask = subnetMask.GetAddressBytes();
      if (a.Length != b.Length || a.Length != mask.Length) return false;
      for (int i = 0; i < a.Length; i++)
      {
        if ((a[i] & mask[i]) != (b[i] & mask[i])) return false;
      }
      return true;
    }
  }
}
