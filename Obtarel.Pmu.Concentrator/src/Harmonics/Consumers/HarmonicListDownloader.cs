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
	/// Downloads harmonics lists from connected device
	/// </summary>
	internal class HarmonicListDownloader : IHarmonicListDownloader {
		PmuLog Log;
		readonly IPmuContext _ctx;

		readonly IMissingHarmonicsListInternal _harmList;
		readonly ICommandDispatcher _dispatcher;

		/// <summary>
		/// Minimum time elapsed between two sent requests
		/// </summary>
		const int SendFrequency = 25;
		/// <summary>
		/// Created running, so the first request can only go out once SendFrequency seconds have
		/// passed since construction.
		/// </summary>
		readonly ElapsedTimer _lastRequestSendTime = ElapsedTimer.Create(true);
		readonly object _sendLock = new object();

		readonly Timer _pollTimer;
		readonly IRepoFactory _repoFactory;

		DateTime _currentFrame10minTimestamp = DateTime.MinValue;
		DateTime _previousFrame10minTimestamp = DateTime.MinValue;

		/// <summary>
		/// Starts true so the first request after start is a status request that learns the last
		/// saved counter and capacity.
		/// </summary>
		volatile bool _mustSendDummyStatusRequest = true;

		public HarmonicListDownloader(IPmuContext ctx, ICommandDispatcher dispatcher, IRepoFactory repoFactory, IDataStoreInternal dataStore) {
			ctx.ThrowIfNull("ctx");
			dataStore.ThrowIfNull("dataStore");
			repoFactory.ThrowIfNull(nameof(repoFactory));
			dispatcher.ThrowIfNull(nameof(dispatcher));
			
			_ctx = ctx;
			_harmList = dataStore.GetOrCreateInstance<IMissingHarmonicsListInternal>();
			_repoFactory = repoFactory;
			_dispatcher = dispatcher;

			Log = ctx.CreateLogger(typeof(HarmonicListDownloader));
			Log.Info(ToString(), " initialized");

			// SkipIfBusy keeps a slow send from overlapping with the next 30 second tick.
			_pollTimer = new Timer("HarmonicListDownloader", TimeSpan.FromSeconds(30), ConcurrencyMode.SkipIfBusy);
			_pollTimer.Elapsed += PollTimer_Elapsed;
		}

		void SendNextRequestIfAvailable() {
			if (_ctx.TargetMode.IsOnlineObtarelPmu() == false) {
				return;
			}

			// Request queue (managed by the server) is responsible for
			// regularing which messages are sent to the device. The reason 
			// to downsample here is to not overwhelm the request queue
			if (_lastRequestSendTime.SecondsElapsed64 < SendFrequency) {
				return;
			}

			lock (_sendLock) {
				// If multiple threads are waiting, second thread will also wake up at some point
				// but then the timestamp will be outside reach. But this excessive lock is OK since
				// this thread is only started and used for status messages (once every 15 or so minutes)
				if (_lastRequestSendTime.SecondsElapsed64 < SendFrequency) {
					return;
				}

				// Reset before sending, so a status request also counts toward the 25 second
				// spacing.
				_lastRequestSendTime.Reset();

				// Send dummy info request - receiving reply will request missing items
				if (_mustSendDummyStatusRequest) {
					var cmd = new HarmListRequestCommand(0);
					Log.Info("Sending dummy status request: ", cmd.ToString());
					_dispatcher.SendRequest(cmd);
					// No missing range is requested until a status reply arrives and clears the
					// flag.
					return;
				}

				IStatusRange<HarmListCommStatus> range = _harmList.MissingHarmonicRanges.FirstOrDefault(s => s.Status != HarmListCommStatus.Received);
				if (range == null) {
					return;
				}

				// Only the first counter of the first range not yet received is requested; each
				// reply triggers the next send.
				var req = new HarmListRequestCommand(range.Range.Start);
				Log.Info("Sending extended harm list request: ", req.ToString());
				_dispatcher.SendRequest(req);
			}
		}


		private void PollTimer_Elapsed(object sender, ElapsedEventArgs e) {
			SendNextRequestIfAvailable();
		}

		public void ConsumeItem(HarmListResponse item) {
			bool wasReceivedBefore = false;

			// Counter 0 is the status reply and is never marked as received.
			if (item.Counter > 0) {
				var beforeStatus = _harmList.MissingHarmonicRanges.GetStatus(item.Counter);
				wasReceivedBefore = beforeStatus != null && beforeStatus.Status == HarmListCommStatus.Received;
				if (!wasReceivedBefore) {

					// We may receive multiple harm list responses for the same counter
					// if it timeout out on device-side. On the PMU server side, 
					// MissingHarmonicRanges will be reset and the same item (counter) may be
					// downloaded more than once. Not really a problem, we should just ignore
					// the DB save in those cases (handled by wasReceivedBefore variable)
					_harmList.MissingHarmonicRanges.ChangeStatus(Range.Create(item.Counter, item.Counter), HarmListCommStatus.Received);
					// Register in map so that if user requests details for this aggregate (downloads interims),
					// the selected items can be marked as complete/valid
					UpdateHarmCounterInfo(item.Counter);
				}
			}

			if (item.ErrorCode.HasValue) {
				Log.Info("Received error response for harm. list: ", item.ToString());

				if (item.LastSavedCounter.HasValue) {
					if (item.LastSavedCounter.Value > 0) {
						if (item.Capacity.HasValue) {
							Log.Info("Harm list info: last ip: {0}, capacity: {1}".FormatWith(item.LastSavedCounter.Value, item.Capacity.Value));
							_mustSendDummyStatusRequest = false;

							// Iff capacity is known, we can request the first N-capacity counters
							uint firstCounter = (uint)(item.LastSavedCounter.Value >= item.Capacity.Value ? item.LastSavedCounter.Value - item.Capacity.Value + 1 : 1);
							var firstMissingValue = _harmList.MissingHarmonicRanges.FirstOrDefault();
							if (firstMissingValue == null) {
								// With nothing tracked yet, only the newest counter is requested.
								firstCounter = item.LastSavedCounter.Value;
							}
							else if (firstMissingValue.Range.Start > item.LastSavedCounter.Value) {
								// Helps the server move to new IP if it came into an existing harm list
								Log.Warn("Clearing harm. list! It contained range " + firstMissingValue.Range + ", but last saved counter is " + item.LastSavedCounter.Value);
								// Tracked ranges beyond the device's last counter are discarded,
								// since the device cannot hold them.
								_harmList.MissingHarmonicRanges.Clear();
								firstCounter = item.LastSavedCounter.Value;
							} else if (firstMissingValue.Range.Start > firstCounter) {
								// The start is moved forward to the first tracked counter, so
								// counters already behind it are not requested again.
								firstCounter = firstMissingValue.Range.Start;
							}

							// By default, request items back to 1.
							if (firstCounter == 0) {
								firstCounter = 1;
							}

							// If the first missing item is a new IP, then "firstcounter" will be later
							// than the last counter - so we make sure we at least request one item per IP
							// that is, we clamp first counter downward to ensure 1 byte is requested
							if (firstCounter > item.LastSavedCounter.Value) {
								Log.Error("Start counter {0} is larger than {1}".FormatWith(firstCounter, item.LastSavedCounter.Value));
								firstCounter = item.LastSavedCounter.Value;
							}

							var range = new Range<uint>(firstCounter, item.LastSavedCounter.Value);

							// Marks the window as None (still wanted); the comparer subtracts
							// counters as int.
							_harmList.MissingHarmonicRanges.ChangeStatus(range, HarmListCommStatus.None, (a, b) => (int)a - (int)b);

							// Will purge up to N=capacity items: though if there are less missing items the data remains
							if (range.Start > 1) {
								// Everything before the window is dropped, because the device no
								// longer stores it.
								_harmList.MissingHarmonicRanges.ClearPartial( Range.Create( 0u, range.Start - 1u ) );
							}

							if (Log.IsDebugEnabled) {
								Log.Debug("Missing ranges in harm list: \r\n", _harmList.MissingHarmonicRanges.GetRangesImage().Select(r => r.ToString()).StringJoin(Environment.NewLine));
							}
						}
					}
				}

				// Error and status replies return here and are never saved.
				SendNextRequestIfAvailable();
				return;
			}

			Log.Info("Received harm. list " + item);

			if (wasReceivedBefore) {
				Log.Warn("Duplicate harm list received, skipping save");
				SendNextRequestIfAvailable();
				return;
			}

			// Lists newer than the last completed interval are rejected; before the first
			// real-time frame the bound is DateTime.MinValue, so every list is rejected.
			if (item.TimestampUTC > _currentFrame10minTimestamp.Ticks) {
				Log.Error("ERROR! Received a future harm. list. timestamp! ",
					"(current real-time frame is at ", _currentFrame10minTimestamp.ToSortableUTCString(), "), data will be ignored");
				SendNextRequestIfAvailable();
				return;
			}


			if (item.InvalidData == false && item.Harmonics.Count > 0) {
				Save(item);
			}

			SendNextRequestIfAvailable();
		}

		/// <summary>
		/// Register in map that this harm list item has been received. 
		/// This may be redundant, but the system will perform more smoothly if at least
		/// one item per day is registered, during normal operation
		/// </summary>
		/// <param name="counter"></param>
		private void UpdateHarmCounterInfo(uint counter) {
			// A failed counter info save is only logged and does not stop the list save.
			try {
				using (new DebugStopwatch(x => Log.Info(x), "Marking harm list counter as received")) {
					using (var session = _repoFactory.OpenSession()) {
						session.GetRepo<IHarmCounterInfoRepo>().Save(new HarmCounterInfo() { Counter = (int)counter, PmuId = _ctx.PmuId });
					}
				}
			}
			catch (Exception x) {
				Log.Warn("Unable to save harm counter info: " + counter, x);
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
							// Duplicates are found by the first aggregate's device and timestamp
							// only.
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
			if (_ctx.Capabilities.SupportsExtendedHarmonicAggregates == false) {
				return;
			}

			// Only real-time frames advance the current interval and start polling.
			if (item.IsRealTime() == false) {
				return;
			}

			if (_pollTimer.Enabled == false) {
				Log.Info("Device supports extended harmonics, starting poll timer");
				_pollTimer.Start();
			}

			// All devices should support this - only filter data frames and get "last completed" timestamp
			var rtTime = item.Timestamp.ReportedTimeUtc;
			_currentFrame10minTimestamp = GetLast10MinInterval(rtTime);

			// A new interval forces a fresh status request, because the device has saved a new
			// item.
			if (_currentFrame10minTimestamp != _previousFrame10minTimestamp) {
				Log.Info("New 10min interval started - must request new data");
				_mustSendDummyStatusRequest = true;
				_previousFrame10minTimestamp = _currentFrame10minTimestamp;
				SendNextRequestIfAvailable();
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
			// The timer is disposed and not created again, so a stopped instance cannot be
			// restarted.
			_pollTimer.Elapsed -= PollTimer_Elapsed;
			_pollTimer.Stop();
			_pollTimer.Dispose();
		}


		public void ClearList() {
			_harmList.MissingHarmonicRanges.Clear();
		}
	}
}
