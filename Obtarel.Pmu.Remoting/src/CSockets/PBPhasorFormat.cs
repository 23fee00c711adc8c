/*
 * Protobuf enum, contract name PB_PhasorFormat, choosing POLAR (0) or RECTANGULAR (1) phasor form.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_PhasorFormat" )]
	public enum PBPhasorFormat
	{
		[ProtoEnum( Name = "POLAR", Value = 0 )]
		POLAR = 0,

		[ProtoEnum( Name = "RECTANGULAR", Value = 1 )]
		RECTANGULAR = 1,
	}
}
