/*
 * Holds a baud rate, a port name and a UDP endpoint as plain settable port configuration values.
 */
namespace Obtarel.Connections.Ports.UdpBroadcast
{
   class Configuration : IPortConfiguration
   {
      public int BaudRate
      {
         get;
         set;
      }

      public string PortName
      {
         get;
         set;
      }

      public UdpEndpoint Endpoint
      {
         get;
         set;
      }
   }
}
