using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Request length follows the link: the frame budget that NetworkStateAssessor raises on a good
    /// link and lowers on a bad one, at least one frame.
    /// </summary>
    internal class DynamicRequestSizeLimiter : IRequestSizeLimiter
    {
        private readonly INetworkState _networkState;
        private readonly DroppedPacketTracker _droppedPackets;

        public DynamicRequestSizeLimiter(INetworkState networkState, DroppedPacketTracker droppedPackets)
        {
            _networkState = networkState;
            _droppedPackets = droppedPackets;
        }

        public int GetRequestLength(Fps fps)
        {
            return ((int)Math.Round(_networkState.MaxNumberOfFramesToRequest)).LimitTo(1, int.MaxValue);
        }
    }
}
