/*
 * Carries a received UdpPacket as data event arguments, handing its payload to the base class and
 * keeping the whole packet for its endpoint and timestamp.
 */
using System.Diagnostics;

namespace Obtarel.Connections.Ports.UdpBroadcast
{
   public class UdpDataEventArgs : DataEventArgs
   {
      private readonly UdpPacket _packet;
      public           UdpPacket Packet { get { return _packet; } }

      [DebuggerStepThrough]
      public UdpDataEventArgs(UdpPacket packet) : base(packet.Data)
      {
         _packet = packet;
      }
   }
}
