/*
 * Receive details for one item: PMU id, time counter, packet ticks, rate and a too-old check. Only
 * Status can be set.
 */
namespace Obtarel.Pmu.Entities
{
	public interface IReceivedItemInfo
	{
		int		PmuId			{ get; }
		uint	TimeCounter		{ get; }
		long	PacketUtcTicks	{ get; }
		Fps		Fps				{ get; }
        bool	IsPacketTooOld  { get; }
        PacketStatus Status		{ get; set; }
	}
}
