namespace Obtarel.Pmu.Concentrator.Harmonics.Consumers {
	using global::Obtarel.Extensions;
	using global::Obtarel.Collections;
	using global::Obtarel.Diagnostics;
	using global::Obtarel.Pmu.Concentrator.Harmonics.Commands;
	using global::Obtarel.Pmu.Concentrator.Harmonics.Messages;
	using global::Obtarel.Pmu.Concentrator.PmuState;
	using global::Obtarel.Pmu.Entities;
	using global::Obtarel.Pmu.Entities.RepoInterfaces;
	using global::Obtarel.Pmu.Messages;
	using global::Obtarel.Threading;
	using global::Obtarel.Timers;
	using System;
	using System.Linq;
	using global::Obtarel.Connections.Commands;

	/// <summary>
	/// Downloads (old-fashioned) harmonic lists from connected device
	/// </summary>
	internal class HarmonicListLegacyDownloader : IHarmonicListDownloader {
		PmuLog Log;
		readonly IPmuContext _ctx;

		readonly IMissingHarmonicsLegacyListInternal _harmList;
		readonly ICommandDispatcher _dispatcher;

		/// <summary>
		/// Minimum time elapsed between two sent requests
		/// </summary>
		const int SendFrequency = 5;
		/// <summary>
		/// Created running, so the first request waits five seconds after construction.
		/// </summary>
		readonly ElapsedTimer _lastSendTime = ElapsedTimer.Create(true);
		readonly object _sendLock = new object();

		readonly Timer _pollTimer;
		readonly IRepoFactory _repoFactory;

		DateTime _currentFrame10minTimestamp = DateTime.MinValue;

		public HarmonicListLegacyDownloader(IPmuContext ctx, ICommandDispatcher dispatcher, IRepoFactory repoFactory, IDataStoreInternal dataStore) {
			ctx.ThrowIfNull("ctx");
			dataStore.ThrowIfNull("dataStore");
			repoFactory.ThrowIfNull(nameof(repoFactory));
			dispatcher.ThrowIfNull(nameof(dispatcher));

			_ctx = ctx;
			_harmList = dataStore.GetOrCreateInstance<IMissingHarmonicsLegacyListInternal>();
			_repoFactory = repoFactory;
			_dispatcher = dispatcher;

			Log = ctx.CreateLogger(typeof(HarmonicListLegacyDownloader));
			Log.Info(ToString(), " initialized");
			_pollTimer = new Timer("HarmonicListLegacyDownloader", TimeSpan.FromSeconds(30), ConcurrencyMode.SkipIfBusy);
			_pollTimer.Elapsed += PollTimer_Elapsed;
		}

		void SendNextRequestIfAvailable() {
			if (_ctx.TargetMode.IsOnlineObtarelPmu() == false) {
				return;
			}

			// Request queue (managed by the server) is responsible for
			// regularing which messages are sent to the device. The reason 
			// to downsample here is to not overwhelm the request queue
			if (_lastSendTime.SecondsElapsed64 < SendFrequency) {
				return;
			}

			lock (_sendLock) {
				// If multiple threads are waiting, second thread will also wake up at some point
				// but then the timestamp will be outside reach. But this excessive lock is OK since
				// this thread is only started and used for status messages (once every 15 or so minutes)
				if (_lastSendTime.SecondsElapsed64 < SendFrequency) {
					return;
				}

				_lastSendTime.Reset();

				IStatusRange<HarmListCommStatus> range = _harmList.MissingHarmonicRanges.FirstOrDefault(s => s.Status != HarmListCommStatus.Received);
				if (range == null) {
					return;
				}

				// The legacy request names a unix time derived from the map index instead of a
				// counter.
				var req = new HarmListLegacyRequestCommand(_harmList.MapIndexToUnixTime(range.Range.Start));
				Log.Info("Sending legacy harm list request: ", req.ToString());
				_dispatcher.SendRequest(req);
			}
		}


		private void PollTimer_Elapsed(object sender, ElapsedEventArgs e) {
			SendNextRequestIfAvailable();
		}

		public void ConsumeItem(HarmListResponse item) {
			if (item.ErrorCode.HasValue) {
				Log.Warn("Received error response for harm. list: ", item.ToString());
			}
			else {
				Log.Info("Received harm. list ", item.ToString());
			}

			// Checked before marking, so rejected future lists stay in the missing list and are
			// requested again later.
			if (item.TimestampUTC > _currentFrame10minTimestamp.Ticks) {
				Log.Error("ERROR! Received a future harm. list. timestamp! ",
					"(current real-time frame is at ", _currentFrame10minTimestamp.ToSortableUTCString(), "), data will be ignored");
				return;
			}

			var oldStatus = _harmList.GetStatusForTimestamp(item.TimestampUTC);
			if (oldStatus == HarmListCommStatus.Received) {
				Log.Warn("Duplicate harm list received, skipping save");
				SendNextRequestIfAvailable();
				return;
			}
			// Error replies are marked received too, so a list the device cannot deliver is not
			// requested forever.
			_harmList.ChangeStatusForTimestamp( item.TimestampUTC, HarmListCommStatus.Received);

			if (item.ErrorCode.HasValue) {
				// Send next request regardless of success, we don't
				// want to not collect future items just because one was corrupt
				SendNextRequestIfAvailable();
				return;
			}

			if (item.Harmonics.Count > 0) {
				Save(item);
			}
		}


		private void Save(HarmListResponse item) {
			if (item.Harmonics.Count == 0) {
				return;
			}

			// Don't block the caller while the database saves
			System.Threading.ThreadPool.QueueUserWorkItem(s => {
				try {
					using (new DebugStopwatch(x => Log.Info(x), "Saving harmonics")) {
						using (var session = _repoFactory.OpenSession()) {
							var existing = session.GetRepo<IAggregateRepo>().FindByPmuTimestamp(item.Harmonics[0].DeviceId, item.Harmonics[0].Timestamp.ToDateTimeUtc()).Any();
							if (existing) {
								Log.Info("Harmonics data already exists for this timestamp ({0})".FormatWith(item.Harmonics[0].Timestamp));
								return;
							}

							session.GetRepo<IAggregateRepo>().SaveMultiple(item.Harmonics);
						}
					}
				}
				catch (Exception x) {
					Log.Error("Unable to save harmonics list: " + item, x);
				}
			});
		}


		public void ConsumeItem(IRawPacket item) {
			if (_ctx.Capabilities.Supports10minHarmonicAggregates == false) {
				return;
			}

			if (item.IsRealTime() == false) {
				return;
			}

			if (_pollTimer.Enabled == false) {
				_pollTimer.Start();
			}

			// All devices should support this - only filter data frames and get "last completed" timestamp
			var rtTime = item.Timestamp.ReportedTimeUtc;
			// To avoid rounding issues, "current" frame is last completed
			_currentFrame10minTimestamp = GetLast10MinInterval(rtTime);

			// Queue items starting from one previous to last requested
			uint newFrameStart = _harmList.DateTimeToMapIndex(_currentFrame10minTimestamp);
			// Get last known item in "missing" list, regardless of status since we might
			// have lost channel to device earlier so we don't even know about previously sent requests
			IStatusRange<HarmListCommStatus> lastKnown = _harmList.MissingHarmonicRanges.LastOrDefault(s => true);

			// With nothing tracked, the 100 slots before the current one are queued; an index
			// below 100 wraps around as uint.
			uint end = lastKnown?.Range.End ?? (newFrameStart - DeviceQueueLength);

			// Only new slots are queued, so an unchanged interval sends no work.
			if (end < newFrameStart) {
				var range = new Range<uint>(end + 1, newFrameStart);
				// May happen if PMU server has been restarted but communication to device
				// hasn't been lost (very unlikely scenario)
				Log.Info("New harmonic list items to collect (map idx): " + range);
				_harmList.ChangeStatusForIndexRange(range, HarmListCommStatus.Queued);
				// The list is trimmed to the last 100 slots so it stays bounded.
				_harmList.TrimItemsOlderThanIndex(newFrameStart - DeviceQueueLength);

			}
		}

		/// <summary>
		/// Get the current 10-minute interval given a specific time instance.
		/// The harmonics list is defined as the last completed 10-minute interval. As a precaution
		/// to get the completed interval even in real-time frames, an interval is only used
		/// once at least 5 seconds have passed since its 10-minute mark
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		private DateTime GetLast10MinInterval(DateTime time) {
			// Round down to nearest 10 minutes
			var min10Rounded = (time.Minute / 10) * 10;
			var last10min = new DateTime(time.Year, time.Month, time.Day, time.Hour, min10Rounded, 0, DateTimeKind.Utc);
			// If extremely close to the 10-minute mark, we go back one more interval.
			// If we e.g. round 10:30:04 to 10:30, less than 5 seconds have elapsed, in which case we subtract 10 more minutes
			// to get to 10:20:00
			if (time.Minute - min10Rounded == 0 && time.Second < 5) {
				last10min = last10min - TimeSpan.FromMinutes(10);
			}

			return last10min;
		}

		public void Stop() {
			_pollTimer.Elapsed -= PollTimer_Elapsed;

			_pollTimer.Stop();
			_pollTimer.Dispose();
		}

		uint DeviceQueueLength {
			get {
				// Value not related to problem, just a good guess on how many requests to send if staring from a "new" state (unknown last counter)
				return 100;
			}
		}


		public void ClearList() {
			_harmList.MissingHarmonicRanges.Clear();
		}
	}
}
