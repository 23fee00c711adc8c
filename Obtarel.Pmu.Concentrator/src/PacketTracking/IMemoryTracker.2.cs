namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IMemoryTracker
    {
        void Reset();
    }
}
