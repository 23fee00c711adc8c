/*
 * A plain holder of counters and timestamps with no logic of its own. PmuStatusMonitor fills it:
 * live and memory packet counts, lost packets from ranges asked for again, disconnects on leaving
 * online, and pending export and waveform counts from its five-second timer.
 */
using System;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// Packet and connection counters of one PMU, kept in its data store.
    /// </summary>
    public class PmuStatistics : IPmuStatisticsInternal
    {
        public long NumberOfLostPackets { get; set; }
        public long NumberOfNewPackets { get; set; }
        public long NumberOfOldPackets { get; set; }
        public long NumberOfTimesDisconnected { get; set; }
        public int NumberOfPendingExportRequests { get; set; }
        public int NumberOfPendingWaveformRequests { get; set; }
        public DateTime TimeLastConnected { get; set; }
        public DateTime TimeLastDisconnected { get; set; }
        public DateTime TimeLastNewItemReceived { get; set; }
        public DateTime TimeLastOldItemReceived { get; set; }
        public DateTime TimeLastRequestSent { get; set; }
        public DateTime TimeLastTooOldItemReceived { get; set; }
    }
}
