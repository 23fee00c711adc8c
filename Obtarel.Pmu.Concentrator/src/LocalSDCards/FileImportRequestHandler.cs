/*
 * Imports recorded packets from a device's local card into the measurement store, for each pending
 * export request. A serialized timer drives the work and pulls requests from the export request
 * manager. Each request is marked in progress, then read range by range at the request's rate.
 * Packets are converted and saved in chunks, and the frame count and progress are updated after
 * each chunk before the request is marked finished. A stop flag, set by Stop, Dispose or the
 * timer's Disposed event, is checked before each tick and each chunk, so a running import ends
 * early.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Data;
using Obtarel.Pmu.DiskData;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.LocalSDCards
{
	public class FileImportRequestHandler : IStoppable, IDisposable
	{
		private readonly IRepoFactory _repoFactory;
		private readonly ILocalCardManager _cardManager;
		private readonly IExportRequestManager _exportReqManager;

		/// <summary>
		/// Set by the disposing thread and read inside the running import loop, so it is volatile.
		/// </summary>
		private volatile Boolean _stopRequest;
		private readonly Timer _timer;
		private bool _disposed = false;
		private readonly object _disposeLock = new object();
		private static readonly ILog Log = LogManager.GetLogger(typeof(FileImportRequestHandler));

		public FileImportRequestHandler(
			IRepoFactory repoFactory,
			ILocalCardManager localCardManager,
			IExportRequestManager exportReqManager)
		{
			_cardManager = localCardManager;
			_repoFactory = repoFactory;
			_exportReqManager = exportReqManager;

			_timer = new Timer("FileImportRequestHandler", 2*1000, ConcurrencyMode.Serialized);
			AttachHandlers(_timer);
			_timer.Start();
		}

		private void AttachHandlers(Timer timer)
		{
			timer.Elapsed += timer_Elapsed;
			timer.Disposed += timer_Disposed;
			timer.ExceptionInHandler += timer_ExceptionInHandler;
		}

		private void DetachHandlers(Timer timer)
		{
			timer.Elapsed -= timer_Elapsed;
			timer.Disposed -= timer_Disposed;
			timer.ExceptionInHandler -= timer_ExceptionInHandler;
		}

		private void timer_ExceptionInHandler(object sender, EventArgs<Exception> e)
		{
			Log.Error((object)e.Value);
		}

		/// <summary>
		/// Runs however the timer gets disposed, so later ticks do nothing.
		/// </summary>
		private void timer_Disposed(object sender, EventArgs e)
		{
			DetachHandlers(_timer);
			_stopRequest = true;
		}

		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (_stopRequest)
			{
				return;
			}

			ImportNextBlock();
		}

		/// <summary>
		/// Keeps pulling requests until the manager returns null. A canceled or finished request
		/// ends the whole call, and the remaining requests wait for a later tick.
		/// </summary>
		private void ImportNextBlock()
		{
			ExportDownloadStatus status;
			while((status = _exportReqManager.GetNextExportRequestForFileImport()) != null)
			{
				if (status.Status == ExportDownloadStatusType.Canceled || status.Status == ExportDownloadStatusType.Finished)
				{
					return;
				}

				Log4NetExt.Info(Log, "Found new request for SD file import: ", status.Parent.ToString());
				status.Status = ExportDownloadStatusType.InProgress;
				status.Progress = 0;
				var fps = new Fps(status.Parent.ExportInfo.Fps);
				
				// Chunk size is half the logger threshold. For example, a threshold of 1000 gives
				// chunks of 500 packets, each saved in its own session.
				var maxNumOfPacketsPerInsert = (Obtarel.Pmu.Data.Settings.Current.Logger.MinNumberOfPacketsToEnqueueBeforeFlushing / 2);
				var localManager = _cardManager.GetLocalCardSingletonForPmu(status.Parent.ExportInfo.PmuId);
				if (localManager != null)
				{
					var totalFramesToCollect = status.TotalFramesToCollect;
					long framesCollectedSoFar = 0;
					foreach (var range in status.RangesToRequest)
					{
						var packets = localManager.GetPacketsByCounter(range, fps);
						foreach (var packetsChunk in packets.SplitIntoChunks(maxNumOfPacketsPerInsert))
						{
							if (_stopRequest)
							{
								return;
							}
							
							// Checked again for every chunk, so a cancel or finish recorded on the
							// status object stops the import between chunks. Chunks already saved
							// stay in the store.
							if (status.Status == ExportDownloadStatusType.Canceled || status.Status == ExportDownloadStatusType.Finished)
							{
								return;
							}

							var processor = new PacketProcessor(status.Parent.ExportInfo.PmuId, _repoFactory);
							using (var session = _repoFactory.OpenSession())
							{
								var measPacketRepo = session.GetRepo<IMeasurementPacketRepo>();
								var groupRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
								var pmuRepo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
								var measPacketsInChunk = packetsChunk.Select(p => MeasurementPacketCreator.Convert(processor.Process(p))).ToList();
								measPacketRepo.SaveOrUpdateIfSmallerResolutionExists(measPacketsInChunk);

								var numOfPackets = measPacketsInChunk.Count;
								framesCollectedSoFar += numOfPackets;
								// Clamps the count so progress never passes 100. For example, with
								// a total of 1000, 1100 collected frames are stored as 1000.
								if (framesCollectedSoFar > totalFramesToCollect)
								{
									framesCollectedSoFar = totalFramesToCollect;
								}

								status.FramesCollectedSoFar = (int)framesCollectedSoFar;
								// A percentage of the total. For example, 250 of 1000 frames gives
								// 25.
								status.Progress = (framesCollectedSoFar * 100f) / totalFramesToCollect;
								_exportReqManager.UpdateExportRequestStatus(status);
							}
						}
					}

					Log4NetExt.Info(Log, framesCollectedSoFar.ToString(), " items imported successfully");
					// Marked finished once all ranges are read, even if fewer frames arrived than
					// the total.
					status.Progress = 100;
					status.Status = ExportDownloadStatusType.Finished;
					_exportReqManager.UpdateExportRequestStatus(status);
				}
			}
		}

		#region IStoppable Members

		public void Stop()
		{
			Dispose();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The flag is set before the lock so that a running import sees it at once. The second
		/// check under the lock lets only one caller dispose the timer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed || !disposing)
			{
				return;
			}

			_stopRequest = true;
			lock (_disposeLock)
			{
				if (_disposed)
				{
					return;
				}

				DetachHandlers(_timer);
				_timer.Dispose();
				_disposed = true;
			}
		}

		#endregion
	}
}
