/*
 * Immutable event data carrying one progress value, fixed at construction and read through
 * Progress.
 */
using System;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	public class ProgressEventArgs : EventArgs
	{
		readonly double _progress;

		public double Progress
		{
			get { return _progress; }
		}

		public ProgressEventArgs(double progress)
		{
			_progress = progress;
		}
	}
}
