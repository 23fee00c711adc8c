/*
 * Where checksum testers sit inside a packet relative to its inner cookie, or that there are none.
 */
namespace Obtarel.Parsing
{
  public enum InnerCrcPosition
  {
    /// <summary>
    /// No crc testers inner the packet.
    /// </summary>
    None,

    /// <summary>
    /// A crc tester comparing data before the inner cookie.
    /// </summary>
    BeforeInnerCookie,

    /// <summary>
    /// A crc tester comparing data after the inner cookie.
    /// </summary>
    AfterInnerCookie,

    /// <summary>
    /// A crc tester comparing the whole packet, placed after it.
    /// </summary>
    AfterAllPacket
  }
}
