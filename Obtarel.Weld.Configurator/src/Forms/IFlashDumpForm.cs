/*
 * Declares the view side of a flash dump download: the form raises start and cancel requests and
 * exposes a disk file name, and it receives progress, errors and an archive file name on success.
 */
using System;
using Obtarel.Connections.PortProviders;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
    internal interface IFlashDumpForm
    {
        void Cancel();
        string DiskFlashFileName { get;}
        void FinishDownload();
        IPortProvider GetPortProvider();
        void SetProgress(string message, double progress);
        void ShowErrorMessage(string message, string title, string details);
        void StartDownload();
        void Success(string archiveFile);
        event Action UserCancelRequest;
        event Action UserFlashDownloadRequest;
    }
}
