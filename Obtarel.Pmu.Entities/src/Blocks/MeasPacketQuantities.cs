/*
 * A plain mutable struct that holds one quantity's float value with its code, its long timestamp,
 * and its validity and sync flags.
 */
namespace Obtarel.Pmu.Entities.Blocks
{
	public struct MeasPacketQuantities
	{
		public long	QuantityCode;
		public long Timestamp;
		public float Value;
		public bool Valid;
		public bool Synchronized;
	}
}
