/*
 * Holds the export request that DetailedExportPacketTracker loads, updates and reports on, as a
 * plain get/set property with no locking of its own.
 */
using System.Collections.Concurrent;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Entities;


namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    internal class DetailedPacketTrackerState : IDetailedPacketTrackerState
    {
        /// <summary>Gets the current export request.</summary>
        public ExportDownloadStatus CurrentRequest { get; set; }
    }

}
