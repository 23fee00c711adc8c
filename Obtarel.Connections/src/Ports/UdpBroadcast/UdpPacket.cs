/*
 * Immutable record of one received UDP datagram: the sender endpoint, the payload bytes and a UTC
 * timestamp.
 */
using System;
using Obtarel.Core;

namespace Obtarel.Connections.Ports.UdpBroadcast
{
   public struct UdpPacket
   {
      private readonly DateTime    _timestamp;
      public DateTime TimestampUTC { get { return _timestamp; } }

      private readonly UdpEndpoint _endpoint;
      public UdpEndpoint Endpoint { get { return _endpoint; } }

      private readonly byte[] _data;
      public byte[] Data { get { return _data; } }

      public UdpPacket(UdpEndpoint endpoint, byte[] data)
      {
         // The timestamp comes from TimeProvider at the moment the packet is constructed, not from
         // the socket.
         _timestamp = TimeProvider.UtcNow;
         _endpoint  = endpoint;
         _data      = data;
      }

      public override string ToString()
      {
         return "UdpPacket(Endpoint:{0}, DataLen:{1})".FormatWith(_endpoint.ToString(), Data.Length);
      }
   }
}
