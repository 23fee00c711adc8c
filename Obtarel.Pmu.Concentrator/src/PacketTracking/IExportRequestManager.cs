/*
 * Manages export requests: counts pending ones per device, picks the next one for file import or
 * for a live device, and records status updates.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IExportRequestManager
    {
        int GetNumberOfPendingRequests(int pmuId);
        ExportDownloadStatus GetNextExportRequestForFileImport();
        ExportDownloadStatus GetNextExportRequestForLivePmu(int deviceId);
        void UpdateExportRequestStatus(ExportDownloadStatus request);
    }
}
