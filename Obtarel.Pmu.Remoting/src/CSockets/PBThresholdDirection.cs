/*
 * Names the two threshold directions for protobuf; Rise and Fall are aliases of UP and DOWN.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_ThresholdDirection" )]
	public enum PBThresholdDirection
	{
		[ProtoEnum( Name = "UP", Value = 0 )]
		UP = 0,

		[ProtoEnum( Name = "DOWN", Value = 1 )]
		DOWN = 1,

		Rise = UP, Fall = DOWN,
	}
}
