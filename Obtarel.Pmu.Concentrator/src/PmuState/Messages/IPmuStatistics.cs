using System;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// This deals with status changes.
    /// <para>Do not look at the side-by-side of different status to draw a conclusion.</para>
    /// <para>NumPacketsNew+NumPacketsOld does NOT equal number of packets recevied</para>
    /// </summary>
    public interface IPmuStatistics
    {
        /// <summary>
        /// Counters increase for the lifetime of this object.
        /// </summary>
        long NumberOfLostPackets { get; }
        long NumberOfNewPackets { get; }
        long NumberOfOldPackets { get; }
        long NumberOfTimesDisconnected { get; }

        /// <summary> This only makes sense out of this class context and will be set by the device manager </summary>
        int NumberOfPendingExportRequests { get; }

        /// <summary> This only makes sense out of this class context and will be set by the device manager </summary>
        int NumberOfPendingWaveformRequests { get; }

        /// <summary>
        /// Timestamps of the latest occurrence of each event.
        /// </summary>
        DateTime TimeLastConnected { get; }
        DateTime TimeLastDisconnected { get; }
        DateTime TimeLastNewItemReceived { get; }
        DateTime TimeLastOldItemReceived { get; }
        DateTime TimeLastRequestSent { get; }
        /// <summary>
        /// Set when a packet arrives that is too old for the cache to use.
        /// </summary>
        DateTime TimeLastTooOldItemReceived { get; }
    }

    /// <summary>
    /// Writable counters for the producer side.
    /// </summary>
    internal interface IPmuStatisticsInternal : IPmuStatistics
    {
        new long NumberOfLostPackets { get; set; }
        new long NumberOfNewPackets { get; set; }
        new long NumberOfOldPackets { get; set; }
        new long NumberOfTimesDisconnected { get; set; }
        /// <summary>
        /// These two are written by the device manager, not by this class.
        /// </summary>
        new int NumberOfPendingExportRequests { get; set; }
        new int NumberOfPendingWaveformRequests { get; set; }
        new DateTime TimeLastConnected { get; set; }
        new DateTime TimeLastDisconnected { get; set; }
        new DateTime TimeLastNewItemReceived { get; set; }
        new DateTime TimeLastOldItemReceived { get; set; }
        new DateTime TimeLastRequestSent { get; set; }
        new DateTime TimeLastTooOldItemReceived { get; set; }
    }
}
