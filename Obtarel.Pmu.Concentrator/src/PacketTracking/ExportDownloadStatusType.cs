/*
 * Stages of an export download, starting at Examined and ending at Finished or Canceled.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public enum ExportDownloadStatusType
    {
        Examined = 0,
        InProgress,
        Finished,
        Canceled
    }
}
