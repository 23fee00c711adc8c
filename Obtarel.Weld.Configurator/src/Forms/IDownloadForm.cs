/*
 * Declares the view side of a record download dialog: the form raises user events to request the
 * record list, download the selected records or cancel, and the caller answers through list,
 * progress, error, success and cancel methods and the port provider.
 */
using System.Collections.Generic;

using Obtarel.Async;
using Obtarel.Connections.PortProviders;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
    internal interface IDownloadForm
    {
        void ClearItems();
        void SetRecordList(IEnumerable<RecordListInfo> records);
        IEnumerable<IRecordListEntry> GetSelectedRecords();

        void StartDownload();
        void FinishDownload();
        void SetProgress(string message, double progress);
        void ShowErrorMessage(PRType resultType, string message, string title, string details);
        void Success(IObtarelWeldRecord[] records);
        void Cancel();
        event System.Action UserRecordListDownloadRequest;
        event System.Action UserRecordDownloadRequest;
        event System.Action UserCancelRequest;
        IPortProvider GetPortProvider();
    }
}
