/*
 * Pairs an export with its download status from the disk file and from the device.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IFullExportDownloadStatus
    {
        ExportInfo ExportInfo { get; }
        ExportDownloadStatus DiskFileDownloadStatus { get; }
        ExportDownloadStatus DeviceDownloadStatus { get; }
    }
}
