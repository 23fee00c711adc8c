/*
 * Stoppable worker that consumes raw packets and harmonic list responses, with a separate
 * ClearList call.
 */
using Obtarel.Pmu.Concentrator.Harmonics.Messages;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Harmonics.Consumers
{
    internal interface IHarmonicListDownloader : IConsumer<HarmListResponse>, IConsumer<IRawPacket>, IStoppable
    {
        void ClearList();
    }
}
