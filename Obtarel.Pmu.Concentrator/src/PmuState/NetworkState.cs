/*
 * Holds the connection figures that NetworkStateAssessor writes and ToString formats for debug
 * logging. A new instance starts at 100 percent quality and 100 frames to request.
 */
using Obtarel.Pmu.Concentrator;


namespace Obtarel.Pmu.Concentrator.PmuState
{
    internal class NetworkState : INetworkStateInternal
    {
        public int TotalDropCount { get; set; }
        public int TotalDropImpact { get; set; }
        public double ConnectionQualityPercent { get; set; }
        public double MaxNumberOfFramesToRequest { get; set; }

        public NetworkState()
        {
            MaxNumberOfFramesToRequest = 100;
            ConnectionQualityPercent = 100;
        }

        public override string ToString()
        {
            // The bandwidth shown is the current number of frames to request.
            return "Quality: {0:0.0}%, Dropped: {1} frames, Bandwidth: {2:0.##}".FormatWith(ConnectionQualityPercent, TotalDropCount, MaxNumberOfFramesToRequest);
        }
    }
}
