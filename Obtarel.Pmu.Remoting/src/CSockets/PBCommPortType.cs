/*
 * Protobuf enum of port types with wire names for 0–4. TcpServer through UdpClient alias 1–4,
 * while RingBuffer, Tcp and Udp (5–7) have no ProtoEnum attribute.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_CommPortType" )]
	public enum PBCommPortType
	{
		[ProtoEnum( Name = "PORT_UNKNOWN", Value = 0 )]
		PORTUNKNOWN = 0,

		[ProtoEnum( Name = "TCP_SERVER", Value = 1 )]
		TCPSERVER = 1,

		[ProtoEnum( Name = "TCP_CLIENT", Value = 2 )]
		TCPCLIENT = 2,

		[ProtoEnum( Name = "UDP_SERVER", Value = 3 )]
		UDPSERVER = 3,

		[ProtoEnum( Name = "UDP_CLIENT", Value = 4 )]
		UDPCLIENT = 4,

		TcpServer = TCPSERVER, TcpClient = TCPCLIENT, UdpServer = UDPSERVER, UdpClient = UDPCLIENT, RingBuffer = 5, Tcp = 6, Udp = 7,
	}
}
