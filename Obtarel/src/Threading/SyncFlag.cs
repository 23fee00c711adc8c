/*
 * A non-blocking flag: TryAcquire returns true only to the caller that swaps 0 to 1, and Release
 * logs an error with a stack trace if the flag was not held.
 */
using System.Diagnostics;
using System.Threading;
using log4net;

namespace Obtarel.Threading
{
	public class SyncFlag
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(SyncFlag));

		private int _acquired;

		public bool TryAcquire()
		{
			return Interlocked.Exchange(ref _acquired, 1) == 0;
		}

		public void Release()
		{
			if (Interlocked.Exchange(ref _acquired, 0) != 1)
			{
				Log.Error("Flag was already released at " + new StackTrace());
			}
		}
	}
}
