/*
 * Device capability flags read by the communication code, plus a maximum table transfer count
 * looked up by id.
 */
namespace Obtarel.Weld.Communication
{
    interface ICapabilities
    {
        bool Comm_DLRC_ReturnsWrongRecordNumber { get; }
        bool Comm_SupportsUploadingModifiedPrintoutRecords { get; }
        bool Comm_SupportsHeaderListDownload { get; }
        int Comm_GetMaximumTableTransferCount(int id);
    }
}
