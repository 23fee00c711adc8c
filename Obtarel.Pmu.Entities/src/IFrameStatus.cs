/*
 * Exposes a frame's GPS status and packet status.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IFrameStatus
    {
        GpsStatus GpsStatus { get; }
        PacketStatus Status { get; }
    }
}
