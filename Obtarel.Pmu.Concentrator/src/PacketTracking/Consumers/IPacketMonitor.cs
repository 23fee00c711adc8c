using System;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Consumers
{
    /// <summary>
    /// Operations that can only be triggered by user think (because PmuContext may be null,
    /// and it is passed via generic threading design by ThreadsManager).
    /// </summary>
    public interface IPacketMonitor
    {
        /// <summary>
        /// True while some requested range has not yet been received.
        /// </summary>
        bool ContainsMissingItems { get; }

        /// <summary>
        /// Stops fetching old packets from device flash memory.
        /// </summary>
        void StopFlashPacketsDownload();

        /// <summary>
        /// When packets are missing, this event fires
        /// </summary>
        event Action<Range<uint>, Fps> MissingRangeRequested;

        /// <summary>
        /// Raised when only live packets should be requested and older ranges dropped.
        /// </summary>
        event EventHandler OnlyCurrentItemsRequested;
    }
}
