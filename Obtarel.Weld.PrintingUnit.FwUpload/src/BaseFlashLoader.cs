/*
 * Abstract flash loader base: subclasses implement start, stop and disposal, and report through
 * OnSuccess, OnError and OnProgress, which raise the matching events only when a handler is
 * attached.
 */
using System;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	public abstract class BaseFlashLoader : IFlashLoader, IDisposable
	{
		public abstract void LoaderStart();
		public abstract void LoaderStop();
		public abstract void Dispose();

		public event EventHandler<SuccessEventArgs> Success;

		protected virtual void OnSuccess()
		{
			// Reading the event into a local once avoids a race where the last subscriber detaches
			// between the null check and the call.
			var handler = Success;
			if (handler != null) handler(this, new SuccessEventArgs());
		}

		public event EventHandler<ErrorEventArgs> Error;

		protected virtual void OnError(String message, String details)
		{
			var handler = Error;
			if (handler != null) handler(this, new ErrorEventArgs(message, details));
		}

		public event EventHandler<ProgressEventArgs> Progress;

		protected virtual void OnProgress(double progress)
		{
			var handler = Progress;
			if (handler != null) handler(this, new ProgressEventArgs(progress));
		}

		protected BaseFlashLoader() { }
	}
}
