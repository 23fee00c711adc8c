/*
 * Protobuf enum of device types. Values 0–4 carry ProtoEnum wire names; LogicalPmu (5) has no
 * ProtoEnum attribute.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_DevType" )]
	public enum PBDevType
	{
		[ProtoEnum( Name = "OBTAREL", Value = 0 )]
		OBTAREL = 0,

		[ProtoEnum( Name = "ABB", Value = 1 )]
		ABB = 1,

		[ProtoEnum( Name = "SEL", Value = 2 )]
		SEL = 2,

		[ProtoEnum( Name = "FLEXI_PMU", Value = 3 )]
		FLEXIPMU = 3,

		[ProtoEnum( Name = "FLEXI_PDC", Value = 4 )]
		FLEXIPDC = 4,

		LogicalPmu = 5,
	}
}
