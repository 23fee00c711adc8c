/*
 * Mirrors the flash dump form contract with untyped object input and output: the form exposes
 * OperationInput and receives Success output, alongside start, cancel, progress and error members.
 */
using System;
using Obtarel.Connections.PortProviders;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Forms
{
    public interface ITransferForm
    {
        void Cancel();
        object OperationInput { get;}
        void FinishDownload();
        IPortProvider GetPortProvider();
        void SetProgress(string message, double progress);
        void ShowErrorMessage(string message, string title, string details);
        void StartDownload();
        void Success(object output);
        event Action UserCancelRequest;
        event Action UserStartRequest;
    }
}
