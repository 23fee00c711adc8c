/*
 * Protobuf enum, contract name PB_DataFormat, choosing INT16 (0) or FLOAT32 (1).
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_DataFormat" )]
	public enum PBDataFormat
	{
		[ProtoEnum( Name = "INT16", Value = 0 )]
		INT16 = 0,

		[ProtoEnum( Name = "FLOAT32", Value = 1 )]
		FLOAT32 = 1,
	}
}
