/*
 * Holds the export request currently being handled, and its owner can replace it.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    internal interface IDetailedPacketTrackerState
    {
        ExportDownloadStatus CurrentRequest { get; set; }
    }
}
