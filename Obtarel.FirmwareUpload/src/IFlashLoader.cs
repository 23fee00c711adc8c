/*
 * A contract for a loader that runs between LoaderStart and LoaderStop and reports success, errors
 * and progress through events.
 */
using System;
using log4net;

namespace Obtarel.FirmwareUpload
{
    public interface IFlashLoader : IDisposable
    {
        event EventHandler<SuccessEventArgs> Success;
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<ProgressEventArgs> Progress;
        void LoaderStart();
        void LoaderStop();
    }
}
