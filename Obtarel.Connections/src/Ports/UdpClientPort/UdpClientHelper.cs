/*
 * Builds UdpClient sockets that allow address reuse and broadcasting and forbid fragmentation.
 * CreateUdpServer also binds the socket to a port on one adapter or on all adapters, while
 * CreateUdpClient leaves it unbound. On Windows, both first turn off the reporting of connection
 * resets through an I/O control call.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Obtarel.Connections.Ports.UdpClientPort
{
   public class UdpClientHelper
   {
      public static UdpClient CreateUdpServer(int port, IPAddress adapterIp = null)
      {
         // Null means the socket binds on every local interface.
         adapterIp = adapterIp ?? IPAddress.Any;
         var udp = new UdpClient
         {
            //Ensure we can reuse this address
            ExclusiveAddressUse = false,

            EnableBroadcast     = true,

            DontFragment        = true,
         };

         var SIO_UDP_CONNRESET = -1744830452; // 0x9800000C;
         var IOC_IN = 0x80000000;
         var IOC_VENDOR = 0x18000000;
         // Clearing the IN and vendor bits and then setting them again, along with 12 in the low
         // bits, leaves the value at 0x9800000C: 0x80000000 | 0x18000000 | 0xC.
         var ioc = (uint)SIO_UDP_CONNRESET;
         ioc &= ~((uint)IOC_VENDOR | IOC_IN);
         ioc |= IOC_IN | (uint)IOC_VENDOR | 12;

         // A single false byte disables the reset reporting; it must run before Bind so the bound
         // socket never surfaces those resets. The control code exists on Windows only.
         if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            udp.Client.IOControl
            (
               (int)ioc,
               new[]
               {
                   Convert.ToByte(false)
               },
               null
            );

         // ReuseAddress has to be set before Bind so that other sockets can share this port.
         udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
         udp.Client.Bind
         (
            new IPEndPoint(adapterIp, port)
         );

         return udp;
      }

      public static UdpClient CreateUdpClient()
      {
         var udp = new UdpClient
         {
            //Ensure we can reuse this address
            ExclusiveAddressUse = false,

            EnableBroadcast     = true,

            DontFragment        = true
         };
         var SIO_UDP_CONNRESET = -1744830452; // 0x9800000C;
         var IOC_IN            = 0x80000000;
         var IOC_VENDOR        = 0x18000000;
         var ioc               = (uint)SIO_UDP_CONNRESET;
         ioc &= ~((uint)IOC_VENDOR | IOC_IN);
         ioc |= IOC_IN | (uint)IOC_VENDOR | 12;

         if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            udp.Client.IOControl
            (
               (int)ioc,
               new[]
               {
                   Convert.ToByte(false)
               },
               null
            );
         // There is no Bind here, so the operating system picks the local address and port when
         // the socket first sends.
         udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

         return udp;
      }
   }
}
