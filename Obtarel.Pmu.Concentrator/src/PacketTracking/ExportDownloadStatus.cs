using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Running status of a single export request.
	/// </summary>
	public class ExportDownloadStatus
	{
		private readonly int _initialNumberOfRangesToRequest;
		private readonly FullExportDownloadStatus _parent;

		private ExportDownloadStatusType _status;


		private float _progress;
		private readonly ProgressUpdateHelper _progressUpdate = new ProgressUpdateHelper(15, 30);
		private readonly int _totalFramesToCollect;
		private readonly IIndexable<Range<uint>> _ranges;

		/// <summary>
		/// Initial number of ranges requested.
		/// </summary>
		public int InitialNumberOfRangesToRequest => _initialNumberOfRangesToRequest;

		/// <summary>
		/// Parent export status.
		/// </summary>
		public FullExportDownloadStatus Parent => _parent;

		/// <summary>
		/// Current status.
		/// </summary>
		public ExportDownloadStatusType Status
		{
			// Cancellation of the parent export overrides the stored status on every read, so a
			// request reports Canceled even if it was never set to it.
			get { return _parent.ExportInfo.IsCanceled ? ExportDownloadStatusType.Canceled : _status; }
			set
			{
				// Canceled and Finished are terminal: any later assignment is silently ignored.
				if (_status == ExportDownloadStatusType.Canceled || _status == ExportDownloadStatusType.Finished)
				{
					// Once in these states it can't leave them.
					return;
				}

				// If the parent was canceled, whatever value is assigned is stored as Canceled,
				// which then locks the status.
				if (_parent.ExportInfo.IsCanceled)
				{
					value = ExportDownloadStatusType.Canceled;
				}

				_status = value;
			}
		}

		/// <summary>
		/// Progress of this request expressed as a percentage. This refers to the current progress on the
		/// current ranges range.
		/// </summary>
		public float Progress
		{
			get { return _progress; }
			set
			{
				// Clamped to 0..100 before it is stored and fed to the time estimate; for example
				// 120 becomes 100 and -5 becomes 0.
				var correctValue = value.LimitTo(0f, 100f);
				_progress = correctValue;
				_progressUpdate.UpdateProgress(correctValue);
			}
		}

		/// <summary>
		/// Estimated time remaining.
		/// </summary>
		public System.TimeSpan TimeRemaining => _progressUpdate.TimeRemaining;

		/// <summary>
		/// Total number of frames to collect.
		/// </summary>
		public int TotalFramesToCollect => _totalFramesToCollect;

		/// <summary>
		/// Number of frames so far downloaded.
		/// </summary>		
		public int FramesCollectedSoFar { get; set; }

		/// <summary>
		/// Ranges requested.
		/// </summary>
		public IIndexable<Range<uint>> RangesToRequest => _ranges;

		/// <summary>
		/// Builds up a status from the current map.
		/// </summary>
		public ExportDownloadStatus(FullExportDownloadStatus parent, IEnumerable<Range<uint>> ranges)
		{
			_parent = parent;
			// The ranges are copied once here, so later changes to the source sequence do not
			// affect this request.
			_ranges = ranges.ToArray().AsIndexable();
			// With no ranges there is nothing to download, so the request starts Finished at 100%
			// and its status can no longer change.
			if (_ranges.Length == 0)
			{
				_progress = 100.0f;
				_status = ExportDownloadStatusType.Finished;
			}
			_initialNumberOfRangesToRequest = _ranges.Length;
			// Ranges are inclusive and summed in long so End minus Start plus 1 cannot wrap in
			// uint; for example 10..19 gives 10 frames. The final cast to int can still wrap if
			// the total exceeds int.MaxValue.
			_totalFramesToCollect = (int)_ranges.Sum(r => (long)r.End - r.Start + 1L);
		}
		/// <summary>
		/// Summary of this object.
		/// </summary>
		public override string ToString()
		{
			return "Status: {0} ({1:0.00}%), {2} ranges, {3} frames total".FormatWith(Status, Progress, RangesToRequest.Length,
				TotalFramesToCollect);
		}
	}
}
