/*
 * Stoppable worker that can be asked for GPS information on demand.
 */
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Consumers
{
    public interface IGpsLocationTracker : IStoppable
    {
        void RequestGpsInfo();
    }
}
