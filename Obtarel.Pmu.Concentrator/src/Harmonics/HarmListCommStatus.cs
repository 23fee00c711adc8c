/*
 * Stages of a harmonic range in the request cycle: queued, requested, then received.
 */
namespace Obtarel.Pmu.Concentrator.Harmonics
{
    internal enum HarmListCommStatus
    {
        None = 0,
        Queued,
        Requested,
        Received,
    }
}
