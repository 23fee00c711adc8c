/*
 * Network quality figures: the frame request limit, connection quality percentage and
 * dropped-packet totals, shown read-only to public consumers.
 */
namespace Obtarel.Pmu.Concentrator.PmuState
{
    public interface INetworkState
    {
        double MaxNumberOfFramesToRequest { get; }
        double ConnectionQualityPercent { get; }
        int TotalDropImpact { get; }
        int TotalDropCount { get; }
    }

    /// <summary>
    /// The internal variant adds setters so owning code can update the same four values.
    /// </summary>
    internal interface INetworkStateInternal : INetworkState
    {
        double MaxNumberOfFramesToRequest { get; set; }
        double ConnectionQualityPercent { get; set; }
        int TotalDropImpact { get; set; }
        int TotalDropCount { get; set; }
    }
}
