/*
 * Abstract base for flash loaders: subclasses implement start, stop and dispose, and report
 * results through the protected OnSuccess, OnError and OnProgress helpers, which raise the
 * matching events.
 */
using System;
using Obtarel.Core;
using System.Windows.Forms;

namespace Obtarel.FirmwareUpload
{
	public abstract class BaseFlashLoader : IFlashLoader, IDisposable
	{
        public event EventHandler<SuccessEventArgs> Success;
        protected virtual void OnSuccess()
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null invocation.
            var evt = Success;
            if (evt != null)
            {
                evt(this, new SuccessEventArgs());
            }
        }

        public event EventHandler<ErrorEventArgs> Error;
        protected virtual void OnError(string message, string details)
        {
            var evt = Error;
            if (evt != null)
            {
                evt(this, new ErrorEventArgs(message, details));
            }
        }

        public event EventHandler<ProgressEventArgs> Progress;
        protected virtual void OnProgress(double progress)
        {
            var evt = Progress;
            if (evt != null)
            {
                evt(this, new ProgressEventArgs(progress));
            }
        }

        public abstract void LoaderStart();

        public abstract void LoaderStop();

        public abstract void Dispose();

	}
}
