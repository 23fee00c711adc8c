/*
 * Declares one parameterless Reset operation for internal packet-tracking consumers.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking.Consumers
{
    internal interface IPacketMapManager
    {
        void Reset();
    }
}
