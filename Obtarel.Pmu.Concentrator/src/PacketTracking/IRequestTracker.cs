using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Tracks a requested range long period of time and provides an easy way to see its status
    /// </summary>
    public interface IRequestTracker
    {
        /// <summary>
        /// The frame-counter range this tracker follows.
        /// </summary>
        Range<uint> RequestedRange { get; }
        bool IsRequestCompleted { get; }
        /// <summary>
        /// The packets received so far that fall inside the requested range.
        /// </summary>
        IEnumerable<IRawPacket> Packets { get; }
    }
}
