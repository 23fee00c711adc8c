/*
 * Exposes a frame's message counter and reported time in ticks.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IFrameTimeInfo
    {
        int MessageCounter { get; }
        long ReportedTicks { get; }
    }
}
