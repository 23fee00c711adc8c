/*
 * Protobuf enum of measured quantities with wire values 0–6. Voltage, Current and Frequency alias
 * VOLTAGE, CURRENT and FREQUENCY, while ROCoF (7) and PhAngle (8) have no ProtoEnum attribute.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
	[ProtoContract( Name = "PB_Quantity" )]
	public enum PBQuantity
	{
		[ProtoEnum( Name = "QUANTITY_UNKNOWN", Value = 0 )]
		QUANTITYUNKNOWN = 0,

		[ProtoEnum( Name = "FRAME_LATENCY", Value = 1 )]
		FRAMELATENCY = 1,

		[ProtoEnum( Name = "GPS_STATUS", Value = 2 )]
		GPSSTATUS = 2,

		[ProtoEnum( Name = "SKIPPED_FRAME", Value = 3 )]
		SKIPPEDFRAME = 3,

		[ProtoEnum( Name = "VOLTAGE", Value = 4 )]
		VOLTAGE = 4,

		[ProtoEnum( Name = "CURRENT", Value = 5 )]
		CURRENT = 5,

		[ProtoEnum( Name = "FREQUENCY", Value = 6 )]
		FREQUENCY = 6,

		Voltage = VOLTAGE, Current = CURRENT, Frequency = FREQUENCY, ROCoF = 7, PhAngle = 8,
	}
}
