/*
 * Lists the vectors a value can belong to: the total, three phases, neutral and the three
 * symmetrical components, each with the protobuf name of its member.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_Vector" )]
	public enum PBVector
	{
		[ProtoEnum( Name = "TOTAL", Value = 0 )]
		TOTAL = 0,

		[ProtoEnum( Name = "PHASE1", Value = 1 )]
		PHASE1 = 1,

		[ProtoEnum( Name = "PHASE2", Value = 2 )]
		PHASE2 = 2,

		[ProtoEnum( Name = "PHASE3", Value = 3 )]
		PHASE3 = 3,

		[ProtoEnum( Name = "PHASEN", Value = 4 )]
		PHASEN = 4,

		[ProtoEnum( Name = "POSSYM", Value = 5 )]
		POSSYM = 5,

		[ProtoEnum( Name = "NEGSYM", Value = 6 )]
		NEGSYM = 6,

		[ProtoEnum( Name = "ZEROSYM", Value = 7 )]
		ZEROSYM = 7,

		/// <summary>
		/// These aliases share the values 0 and 5, so they go on the wire exactly as TOTAL and
		/// POSSYM.
		/// </summary>
		Total = TOTAL, Positive = POSSYM,
	}
}
