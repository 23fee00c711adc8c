/*
 * Protobuf enum of two stream types. Cmd and ConfigurationCommunicationPipe alias CONFIG (0); Data
 * and DataCommunicationPipe alias DATAONLY (1).
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_PmuStreamType" )]
	public enum PBPmuStreamType
	{
		[ProtoEnum( Name = "CONFIG", Value = 0 )]
		CONFIG = 0,

		[ProtoEnum( Name = "DATA_ONLY", Value = 1 )]
		DATAONLY = 1,

		Cmd = CONFIG, ConfigurationCommunicationPipe = CONFIG, Data = DATAONLY, DataCommunicationPipe = DATAONLY,
	}
}
