/*
 * Protobuf enum of channel types; Phasor is an alias sharing PHASOR's value 0.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_ChannelType" )]
	public enum PBChannelType
	{
		[ProtoEnum( Name = "PHASOR", Value = 0 )]
		PHASOR = 0,

		[ProtoEnum( Name = "SCALAR", Value = 1 )]
		SCALAR = 1,

		Phasor = PHASOR,
	}
}
