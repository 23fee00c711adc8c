/*
 * Protobuf enum of phasor parts; ABS and PHASE alias MAGNITUDE (0) and ANGLE (1).
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_PhasorQuantity" )]
	public enum PBPhasorQuantity
	{
		[ProtoEnum( Name = "MAGNITUDE", Value = 0 )]
		MAGNITUDE = 0,

		[ProtoEnum( Name = "ANGLE", Value = 1 )]
		ANGLE = 1,

		ABS = MAGNITUDE, PHASE = ANGLE,
	}
}
