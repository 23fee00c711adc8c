/*
 * Collects C37.118 data frames into one-second batches and turns each batch into one RawPacket per
 * PMU section (or per mapped target PMU), which are then raised through ItemProduced. ConsumeItem
 * appends frames to a shared FrameQueue under _queueLock and flushes it when the configuration
 * frame or the second changes, or when the second holds DataRate frames. A one-shot timer calls
 * FlushNow, which forces a flush after FlushTimeout without frames; Stop forces a final flush and
 * disposes the timer. FlushSingle pads incomplete seconds with zeroed placeholder frames, derives
 * GPS and packet status from the second's first frame, and takes either a direct path or a
 * channel-mapping path chosen per source id from the connection settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Settings = Obtarel.Pmu.Concentrator.Settings;
using Timestamp = Obtarel.Pmu.C37_118.Messages.Timestamp;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.MathExt;
using System.Threading;
using Obtarel.Timers;

using Timer = System.Threading.Timer;

namespace Obtarel.Pmu.Concentrator.C37_118
{
	public class C37118ToAlvedexFrameConverter : IConverter<DataFrame, List<IRawPacket>>
	{
		private readonly PmuLog Log;
		/// <summary>
		/// Supplies InputConfig, which is read again on every consume and flush; the queue keeps
		/// its own copy of the configuration so that a change can be detected.
		/// </summary>
		private readonly C37118State _state;
		/// <summary>
		/// Guards _frameQueue. FlushFrameQueue acquires it again while ConsumeItem or FlushNow
		/// already holds it, so item handlers are also invoked while it is held.
		/// </summary>
		private readonly TimedLock _queueLock;

		/// <summary>
		/// Set for the length of a flush; a non-forced FlushFrameQueue returns at once while it is
		/// set. It is volatile because it is read before the lock is taken.
		/// </summary>
		private volatile bool _flushing;
		/// <summary>
		/// Once set by Stop, new frames are dropped and FlushNow forces a flush without re-arming
		/// the timer.
		/// </summary>
		private volatile bool _stopping;

		/// <summary>
		/// One-shot watchdog (period -1 ms). Each queued frame re-arms it for 5 s, and a watchdog
		/// flush re-arms it for 2 s.
		/// </summary>
		private readonly Timer _flushTimer;
		/// <summary>
		/// Reset on every frame that has data cells; FlushNow compares its elapsed seconds with
		/// FlushTimeout.
		/// </summary>
		private readonly ElapsedTimer _timeSinceLastFrame = ElapsedTimer.Create(false);

		private readonly Settings.PmuConnection _pmuConnection;

		/// <summary>
		/// Keyed by (child PMU id, channel index); a later setting with the same key replaces an
		/// earlier one.
		/// </summary>
		private readonly Dictionary<Tuple<int, int>, ChannelMapping> _channelMappings = new Dictionary<Tuple<int, int>, ChannelMapping>();
		/// <summary>
		/// A source id that has an entry here sends its sections through the fan-out path of
		/// FlushSingle instead of the direct path.
		/// </summary>
		private readonly Dictionary<int, SinglePmuChannelMappings> _singlePmuMappings = new Dictionary<int, SinglePmuChannelMappings>(); // key = child pmu id

		private readonly PacketTimestampManager _timestampManager;
		private readonly bool _fixInvalidTimestamps;
		/// <summary>
		/// Scratch slots for FilterDuplicateVectors, indexed by phase number 0..3 and reset at the
		/// start of each enumeration, so they are shared by every call.
		/// </summary>
		private readonly bool[] _voltageSlots = new bool[4];
		private readonly bool[] _currentSlots = new bool[4];

		/// <summary>
		/// How long frames must stop arriving before a timer callback forces a flush; the
		/// constructor sets it to 1 s.
		/// </summary>
		public TimeSpan FlushTimeout { get; set; }

		public C37118ToAlvedexFrameConverter(int pdcId, C37118State state, Settings.PmuConnection connectionSettings, bool fixInvalidTimestamps = false)
		{
			Log = new PmuLog(pdcId, typeof(C37118ToAlvedexFrameConverter));

			_state = state;

			// The single-argument Timer constructor leaves the timer disarmed until ConsumeItem
			// calls Change.
			_flushTimer = new Timer(FlushNow);

			_queueLock = new TimedLock($"C37118ToAlvedexFrameConverterPDC#{pdcId}");

			_pmuConnection = connectionSettings;
			_timestampManager = new PacketTimestampManager(pdcId, fixInvalidTimestamps, 5);

			_fixInvalidTimestamps = fixInvalidTimestamps;

			FlushTimeout = TimeSpan.FromSeconds(1);

			// Each mapping is indexed twice: by (child id, channel) and grouped per child PMU.
			// AddMapping reads TargetPmuId.Value, so a mapping without a target id throws here.
			foreach (var pair in connectionSettings.ChannelMappings)
			{
				var key = Tuple.Create(pair.ChildPmuId, pair.ChannelIdx);
				_channelMappings[key] = pair;
				_singlePmuMappings.GetOrCreate(pair.ChildPmuId, id => new SinglePmuChannelMappings(id)).AddMapping(pair);
			}
		}

		public void ConsumeItem(DataFrame item)
		{
			// _stopping is checked three times; the check inside the lock drops a frame that was
			// waiting for the lock while Stop ran.
			if (_stopping)
				return;
			var cfg = _state.InputConfig;
			// Without a valid configuration, the cells cannot be interpreted, so the frame is
			// dropped rather than queued.
			if (cfg.IsInvalid())
			{
				Log.Warn("Config frame is invalid, skipping data frame (not sure how to parse it)");
				return;
			}

			Log.Debug("Received data frame: ", item);

			if (_stopping)
				return;

			using (_queueLock.Acquire(Profile))
			{
				if (_stopping)
					return;
				// Frames with no data cells are ignored entirely and do not reset the watchdog.
				if (item.DataCells.Count > 0)
				{
					_timeSinceLastFrame.Reset();
					// The queue is created lazily with the configuration current at the first
					// frame.
					_frameQueue = _frameQueue ?? new FrameQueue(cfg);
					var secondOfCentury = item.Timestamp.UnixSecondOfCentury;
					if (_frameQueue.ConfigFrame != cfg) // if frame configuration changes, flush what we have and start a new frame queue
					{
						FlushFrameQueue(forceFlush: true);
						_frameQueue = new FrameQueue(cfg);
					}
					// Example: the queue holds frames of second 100 and a frame of second 101
					// arrives; second 100 is emitted, possibly padded, and the new frame starts a
					// fresh batch.
					if (_frameQueue.DataFrames.Count > 0 && _frameQueue.DataFrames[0].Timestamp.UnixSecondOfCentury != secondOfCentury) // if the second changes, flush what we have
						FlushFrameQueue(forceFlush: true);
					_frameQueue.DataFrames.Add(item);
					// A non-forced flush emits only when the count reaches DataRate; with DataRate
					// 50, the 50th frame of a second triggers it.
					FlushFrameQueue();
					// Pushes the watchdog 5 s past the latest frame, so it fires only after the
					// stream pauses.
					_flushTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(-1));
				}
			}
		}

		/// <summary>
		/// Frames of the current second together with their configuration; null until the first
		/// frame that has data cells.
		/// </summary>
		private FrameQueue _frameQueue;

		private void FlushFrameQueue(bool forceFlush = false)
		{
			// The early return happens outside the lock, so a concurrent non-forced flush is
			// skipped rather than queued.
			if (_flushing && !forceFlush)
				return;

			using (_queueLock.Acquire(Profile))
			{
				try
				{
					_flushing = true;
					var queue = _frameQueue;
					if (queue == null || queue.DataFrames.Count == 0)
						return;
					if (_state.InputConfig.IsInvalid())
					{
						Log.Warn("Config frame data is still invalid, clearing frame queue");
						queue = null;
						return;
					}
					// Forced flushes emit a partial second; FlushSingle fills in the missing
					// frames.
					if (forceFlush || queue.DataFrames.Count == _state.InputConfig.DataRate) // only flush if the second is complete, or when forced
					{
						FlushSingle();
						// The queue's own list is cleared even when FlushSingle returned early or
						// swapped its local list for a padded one.
						queue.DataFrames.Clear();
					}
				}
				finally
				{
					// Runs on every exit path, including the early returns above.
					_flushing = false;
					Log.Debug("Flushing done");
				}
			}
		}

		/// <summary>
		/// Exceptions are logged and not rethrown, so a bad second does not stop later flushes.
		/// </summary>
		private void FlushSingle()
		{
			try
			{
				var queue = _frameQueue;
				var configFrame = queue.ConfigFrame;
				if (configFrame.IsInvalid())
					return;
				var packets = queue.DataFrames;

				// check for frames that have different amount of values than the config frame. Discard them (separately)
				var framesWithInvalidNumberOfValues = packets.RemoveAll(f => f.DataCells.Count != configFrame.ConfigurationCells.Count);
				if (framesWithInvalidNumberOfValues > 0)
					Log.Warn($"Some frames ({framesWithInvalidNumberOfValues}) had different data cells count (different from config frame)");

				if (packets.Count == 0)
					return;

				// All queued frames share this second, because ConsumeItem flushes whenever the
				// second changes.
				var time = UnixTimeTag.UnixTimeToDateTimeUTC(packets[0].Timestamp.UnixSecondOfCentury);

				Log.Debug(" - Flushing entire second: ", time);

				// The template is a deep copy of the first frame with phasors, digitals, frequency
				// and rate of change zeroed. Its status flags mark sync error and
				// sorted-by-arrival, which the status logic below reads as lost sync.
				if (packets.Count != _state.InputConfig.DataRate)
				{
					var first = packets[0].DeepCopy();
					var baseTimestamp = first.Timestamp;
					foreach (var cellPacket in first.DataCells)
					{
						for (int i = 0; i < cellPacket.Phasors.Count; i++)
							cellPacket.Phasors[i] = new Vector(0, 0, cellPacket.Phasors[i].Text);
						for (int i = 0; i < cellPacket.Digitals.Count; i++)
							cellPacket.Digitals[i] = new DigitalField(0, cellPacket.Digitals[i].Names);
						cellPacket.Freq = new Scalar(cellPacket.Freq.Name, 0);
						cellPacket.DFreq = new Scalar(cellPacket.DFreq.Name, 0);
						cellPacket.GeneralStatus |= DataFrameGeneralStatus.PmuSynchronizationError | DataFrameGeneralStatus.SortedByArrivalFlag;
					}

					var filled = new List<DataFrame>();
					int packetsPos = 0;
					var lastPacket = packets[0];
					for (int i = 0; i < _state.InputConfig.DataRate; i++)
					{
						// The slot spacing is truncated before it is multiplied. With DataRate 30
						// the spacing is 33,333,333 ns, so slot 3 is 99,999,999 ns, and a real
						// frame is used only if its nanoseconds match exactly.
						var ns = (uint)(1000000000L / _state.InputConfig.DataRate * i);
						// Frames whose nanoseconds fall between slots are skipped. When several
						// frames share one slot, only the first is used.
						while (packetsPos < packets.Count && packets[packetsPos].Timestamp.Nanoseconds < ns)
							++packetsPos;
						if (packetsPos >= packets.Count || packets[packetsPos].Timestamp.Nanoseconds != ns)
						{
							// generate a new packet
							var newCells = first.DataCells.DeepCopy();
							var newTimestamp = new Timestamp(baseTimestamp.UnixSecondOfCentury, ns, baseTimestamp.LeapSecondInfo, baseTimestamp.TimeQualityInfo);
							// A placeholder takes the receive time of the latest real frame before
							// it, or of the first frame if none precedes it.
							var lastTimeReceived = lastPacket.TimeReceived;
							var newPacket = new DataFrame(first.SourceId, newTimestamp, newCells) { TimeReceived = lastTimeReceived };
							filled.Add(newPacket);
						}
						else
						{
							filled.Add(packets[packetsPos]);
							lastPacket = packets[packetsPos];
						}
					}
					// From here, packets has exactly DataRate entries whenever padding ran.
					packets = filled;
				}

				var cells = configFrame.ConfigurationCells;
				var numSections = cells.Count;
				var resultAlvedexFrames = new List<IRawPacket>(numSections);
				// Accepts either a single frame or a full second; any other count drops the whole
				// second.
				if (packets.Count != 1 && packets.Count != _state.InputConfig.DataRate)
				{
					Log.Warn($"Invalid data rate at PDC#{configFrame.SourceId}: {time:yyyy-MM-dd HH:mm:ss}, {numSections} PMUs, {packets.Count} fps - frames will be discarded");
					return;
				}

				for (int pmu = 0; pmu < numSections; pmu++)
				{
					// Status and timestamp for each section come from the second's first frame,
					// which may be a placeholder.
					var data = packets[0];
					var rawSourceId = cells[pmu].SourceId;
					var uTime = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(time.Ticks);
					long ticks = 0;
					var gpsStatus = GpsStatus.UnlockedOrBad;
					var timeReceived = data.TimeReceived.ToDateTime();
					var secondCell = data.DataCells[pmu];
					var secondCellGeneralStatus = data.DataCells[pmu].GeneralStatus;
					// Starts as UnlockedOrBad and becomes LockedReliable only when SyncStatus is 0
					// and the digital-alarm flag is clear.
					if (secondCell.SyncStatus == 0 && !secondCell.GeneralStatus.IsFlagSet(DataFrameGeneralStatus.TriggerReasonDigitalAlarm)) // Bit 15 of STAT (value 32768d or 8000h) indicates time quality is invalid, e.g. the leap second direction, occurrence
						// or time base accuracy is not known.
						gpsStatus = GpsStatus.LockedReliable;

					// Either of these flags overrides the result to BadError, whatever the sync
					// status is.
					if (secondCell.GeneralStatus.IsFlagSet(DataFrameGeneralStatus.PmuSynchronizationError) || // Bits 5-4 of STAT (Table 7): 0x30 (48) = PMU received synchronization signal but not in a synchronized condition (lock lost)//0x10 (16) = Data sorting by arrival (asynchronous)
						secondCell.GeneralStatus.IsFlagSet(DataFrameGeneralStatus.SortedByArrivalFlag))
					{
						gpsStatus = GpsStatus.BadError;
					}

					var baseTimestamp = time;
					// A second more than 1 minute ahead of, or 5 minutes behind, the current clock
					// loses its reliable bit. The alarm flag goes only into the local status copy
					// used for ExtendedPhasorInfo and the packet status; the log fires only if the
					// time was previously considered reliable.
					if (baseTimestamp > TimeProvider.UtcNow.AddMinutes(1)) // frozen GPS clock (we can't detect this at the PDC)
					{
						if (gpsStatus.IsReliable())
							LogInvalidTimestamp(time);
						gpsStatus &= ~GpsStatus.Reliable;
						gpsStatus |= GpsStatus.TimestampInFuture;
						secondCellGeneralStatus |= DataFrameGeneralStatus.TriggerReasonDigitalAlarm;
					}
					else if (baseTimestamp < TimeProvider.UtcNow.AddMinutes(-5)) // frozen GPS clock (we can't detect this at the PDC)
					{
						if (gpsStatus.IsReliable())
							LogInvalidTimestamp(time);
						gpsStatus &= ~GpsStatus.Reliable;
						gpsStatus |= GpsStatus.LockedButError;
						secondCellGeneralStatus |= DataFrameGeneralStatus.TriggerReasonDigitalAlarm;
					}

					// Packs debug values into ticks: the clamped GPS_DEBUG value goes in the upper
					// 32 bits and the temperature times 100 in the lower bits. For example, dbg 7
					// and temperature 23.456 give (7<<32)+2346 = 30064773418. The last matching
					// analog wins.
					if (secondCell.Analogs.Count > 0)
					{
						int dbg = 0, temp = 0;
						foreach (var analog in secondCell.Analogs)
						{
							if (analog.Name.StartsWith("GPS_DEBUG", StringComparison.InvariantCultureIgnoreCase))
								dbg = (int)analog.Value.LimitTo(-2147483647d, 2147483647d);
							else if (analog.Name.StartsWith("TEMPERATURE", StringComparison.InvariantCultureIgnoreCase))
								temp = (ushort)Math.Round(analog.Value * 100);
						}
						ticks = ((long)dbg << 32) + temp;
					}

					var realTimeTimestamp = new Obtarel.Pmu.Entities.Timestamp(timeReceived.Ticks, uTime, time.Ticks, ticks, gpsStatus);
					// May replace the timestamp, keyed by source id.
					_timestampManager.FixInvalidRealTimeTimestamp(rawSourceId, ref realTimeTimestamp);

					var packetStatus = PacketStatus.EvfSynced;
					// Any of bits 5 or 4 set gives LostMeasurements; otherwise StaValue. Both are
					// combined with EvfSynced.
					if (((int)secondCellGeneralStatus & 0b11_0000) != 0) // bits 5 and 4
					{
						packetStatus |= PacketStatus.LostMeasurements;
					}
					else
					{
						packetStatus |= PacketStatus.StaValue;
					}

					// Every nominal frequency other than F60Hz is treated as 50 Hz.
					var gridFreq = cells[pmu].NominalFrequency == GridFrequency.F60Hz ? 60 : 50;

					var triggerReason = LocalTriggerType.None;

					var singlePmuMappings = _singlePmuMappings.GetOrDefault(rawSourceId);

					if (singlePmuMappings == null)
					{
						var vectorList = new List<IRawFrame>(packets.Count);

						// When the connection has a TargetPmuId, every section is emitted under
						// that single id.
						int pmuId = _pmuConnection.TargetPmuId.HasValue ? _pmuConnection.TargetPmuId.Value : rawSourceId;

						for (int j = 0; j < packets.Count; j++)
						{
							var timestamp = packets[j].Timestamp;
							timestamp = _timestampManager.ApplyCorrection(timestamp);
							// Converts the fraction of the second to 100 ns ticks; for example,
							// 0.02 s gives 200,000.
							int ticksOffset = (int)Math.Round(timestamp.FractionOfSecond * 1e7, 0, MidpointRounding.AwayFromZero); // 1tick = 100ns = 10^-7sec

							var cell = packets[j].DataCells[pmu];

							// Encodes the rate of change in 16 bits: 0.0123 gives 123, and -0.0123
							// gives -123 & 0xffff = 65413. If the first frame has analogs, this is
							// replaced by DAC_DEBUG clamped to 0..65535, or 0 when no DAC_DEBUG
							// channel exists.
							int flags = (int)(cell.DFreq.Value.CoalesceNaN() * 10000) & 0xffff;
							if (secondCell.Analogs.Count > 0)
							{
								flags = 0;
								var dac = 0;
								foreach (var analog in secondCell.Analogs)
								{
									if (analog.Name.StartsWith("DAC_DEBUG", StringComparison.InvariantCultureIgnoreCase))
										dac = (int)analog.Value.LimitTo(0d, 65535d);
								}
								flags = dac;
							}

								var oldTimeReceived = packets[j].TimeReceived;
								var timeReceivedDelay = (float)(oldTimeReceived.ToDateTime() - timestamp.ToDateTime()).TotalSeconds;
								// The sync flag also looks at the second-level status, so a
								// timestamp out of range marks every frame. The alarm flag is also
								// set when GPS is unreliable. The delay is the receive time minus
								// the corrected timestamp, in seconds.
								var extPhasorInfo = new ExtendedPhasorInfo(
									cell.GeneralStatus.IsAnyFlagSet(DataFrameGeneralStatus.PmuSynchronizationError | DataFrameGeneralStatus.SortedByArrivalFlag) ||
									secondCellGeneralStatus.IsAnyFlagSet(DataFrameGeneralStatus.PmuSynchronizationError | DataFrameGeneralStatus.SortedByArrivalFlag),
									(cell.GeneralStatus.IsAnyFlagSet(DataFrameGeneralStatus.TriggerReasonDigitalAlarm) || !gpsStatus.IsReliable()),
									timeReceivedDelay,
									cell.Freq.Value.IsNaNOrInfinite());

								var frame = new RawFrame
								{
									ConfigFrame = ConfigFrame.Empty,
									NativeFlags = flags,
									TicksOffset = ticksOffset,
									PmuId = pmuId,
									GridFrequency = gridFreq,
									ExtendedInfo = extPhasorInfo
								};

								// Trigger reasons from all frames of the second are ORed into one
								// packet-level value.
								if (cell.TriggerReason != DataFrameTriggerReason.NotInTrigger)
									triggerReason |= GetAlvedexTriggerType(cell.TriggerReason);

								frame.Scalars.Add(new ScalarValue(QuantityType.PmuFreq, 0, cell.Freq.Value.CoalesceNaN()));

								var vectors = ConvertVectors(cell.Phasors, cells[pmu]);
								// Keeps only the first vector for each quantity and phase, in
								// ConvertVectors order.
								vectors = FilterDuplicateVectors(vectors); // expects "clean" phase 1 to 3 values
								frame.Vectors.AddRange(vectors);

								vectorList.Add(frame);
						}

						var phasorSetup = C37118State.GetPhasorSetup(cells[pmu]);

						var wrapper = new RawPacket(pmuId, realTimeTimestamp, packetStatus, triggerReason, phasorSetup, gridFreq, vectorList.AsIndexable());
						resultAlvedexFrames.Add(wrapper);
					}
					else
					{
						// One frame list per distinct target PMU, in the same order as
						// DistinctTargetPmus, so ChannelMappingTargetInfo.TargetIndex selects the
						// list.
						var resultFrameLists = new List<List<IRawFrame>>(singlePmuMappings.DistinctTargetPmus.Count);
						for (int i = 0; i < singlePmuMappings.DistinctTargetPmus.Count; i++)
						{
							resultFrameLists.Add(new List<IRawFrame>());
						}

						for (int j = 0; j < packets.Count; j++)
						{
							var timestamp = packets[j].Timestamp;
							timestamp = _timestampManager.ApplyCorrection(timestamp);
							int ticksOffset = (int)Math.Round(timestamp.FractionOfSecond * 1e7, 0, MidpointRounding.AwayFromZero); // 1tick = 100ns = 10^-7sec

							var cell = packets[j].DataCells[pmu];

							var freq = cell.DFreq.Value.CoalesceNaN();
							var oldTimeReceived = packets[j].TimeReceived;
							var timeReceivedDelay = (float)(oldTimeReceived.ToDateTime() - timestamp.ToDateTime()).TotalSeconds;
							var extPhasorInfo = new ExtendedPhasorInfo(
								cell.GeneralStatus.IsAnyFlagSet(DataFrameGeneralStatus.PmuSynchronizationError | DataFrameGeneralStatus.SortedByArrivalFlag),
								cell.GeneralStatus.IsAnyFlagSet(DataFrameGeneralStatus.TriggerReasonDigitalAlarm),
								timeReceivedDelay,
								cell.Freq.Value.IsNaNOrInfinite());

							for (int i = 0; i < resultFrameLists.Count; i++)
							{
								var list = resultFrameLists[i];
								int pmuId = singlePmuMappings.DistinctTargetPmus[i];

								var frame = new RawFrame
								{
									ConfigFrame = ConfigFrame.Empty,
									NativeFlags = ((int)(freq * 1000) & 0xffff),
									TicksOffset = ticksOffset,
									PmuId = pmuId,
									GridFrequency = gridFreq,
									ExtendedInfo = extPhasorInfo
								};

								if (cell.TriggerReason != DataFrameTriggerReason.NotInTrigger)
									triggerReason |= GetAlvedexTriggerType(cell.TriggerReason);

								frame.Scalars.Add(new ScalarValue(QuantityType.PmuFreq, 0, cell.Freq.Value.CoalesceNaN()));

								list.Add(frame);
							}

							// Routes phasor piIdx to every mapping registered at that channel
							// index. Indices beyond the mapped range or without mappings are
							// skipped, and voltage mapping types add nothing.
							for (int piIdx = 0; piIdx < cell.Phasors.Count; piIdx++)
							{
								var v = cell.Phasors[piIdx];
								var channelMappingsList = piIdx < singlePmuMappings.MappingsByIndex.Count ? singlePmuMappings.MappingsByIndex[piIdx] : null;
								if (channelMappingsList == null || channelMappingsList.Count == 0)
								{
									continue;
								}
								foreach (var channelMapping in channelMappingsList)
								{
									var list = resultFrameLists[channelMapping.TargetIndex];
									var quantity = channelMapping.Mapping.Quantity;
									var vectorType = channelMapping.Mapping.Vector;
									var vectorPhaseNo = channelMapping.Mapping.PhaseNo;
									switch (vectorType)
									{
										case AnalysisVectorType.Voltage_P_N:
										case AnalysisVectorType.Voltage_P_P:
											break;
										default:
											if (vectorType == AnalysisVectorType.Current_0) // neutral current treated as positive sequence (current component)
												vectorPhaseNo = 0;
											var val = new VectorValue(quantity, vectorPhaseNo, v.Real.CoalesceNaN(), v.Imag.CoalesceNaN());
											// list[j] is frame j of this target, because the loop
											// above added exactly one frame per packet to every
											// target list in packet order.
											list[j].Vectors.Add(val);
											break;
									}
								}
							}
						}

						for (int i = 0; i < resultFrameLists.Count; i++)
						{
							var list = resultFrameLists[i];
							// Mapped packets use PhasorSetup.Default, whereas the direct path
							// derives the setup from the configuration cell.
							var wrapper = new RawPacket(singlePmuMappings.DistinctTargetPmus[i], realTimeTimestamp, packetStatus, triggerReason, PhasorSetup.Default, gridFreq, list.AsIndexable());
							resultAlvedexFrames.Add(wrapper);
						}
					}
				}
				// Emits one list per flush, covering every section of the second, while _queueLock
				// is still held.
				using (Profile.Step("OnItemProduced"))
					OnItemProduced(resultAlvedexFrames);
			}
			catch (Exception error)
			{
				Log.Error(error);
			}
		}

		private void LogInvalidTimestamp(DateTime baseTimestampUtc)
		{
			// Rate-limited per PMU id through PmuLogLimiter.
			if (PmuLogLimiter.IsAllowed(_pmuConnection?.PmuId, "C37InvalidTimestamp", 1, 120))
				Log.Error($"C37.118 frame is marked with reliable time sync, but it contains an invalid timestamp: {baseTimestampUtc:yyyy-MM-dd HH:mm:ss}");
		}

		/// <summary>
		/// This is an iterator, so the slot reset runs on the first MoveNext and not at the call;
		/// AddRange enumerates it immediately. Phases outside 0..3 are dropped, and every quantity
		/// that is not a voltage shares the current slots.
		/// </summary>
		private IEnumerable<VectorValue> FilterDuplicateVectors(IEnumerable<VectorValue> vectors)
		{
			for (int i = 0; i < _voltageSlots.Length; i++)
			{
				_voltageSlots[i] = false;
				_currentSlots[i] = false;
			}
			foreach (var vector in vectors)
			{
				var slots = vector.Quantity == QuantityType.Voltage ? _voltageSlots : _currentSlots;
				var idx = vector.PhaseNumber;
				if (idx >= 0 && idx <= 3 && !slots[idx])
				{
					slots[idx] = true;
					yield return vector;
				}
			}
		}

		/// <summary>
		/// Translates C37.118 trigger bits into local flags: both magnitude flags map to
		/// VmagThreshold, and phase angle maps to ExternalTrigger. Other bits add nothing, so the
		/// result can be None.
		/// </summary>
		private LocalTriggerType GetAlvedexTriggerType(DataFrameTriggerReason dataFrameTriggerReason)
		{
			var type = LocalTriggerType.None;
			if (dataFrameTriggerReason.IsFlagSet(DataFrameTriggerReason.FrequencyTriggerFlag))
				type |= LocalTriggerType.FreqThreshold;
			if (dataFrameTriggerReason.IsFlagSet(DataFrameTriggerReason.RateOfChangeFrequencyTriggerFlag))
				type |= LocalTriggerType.DfLowTreshold;
			if (dataFrameTriggerReason.IsFlagSet(DataFrameTriggerReason.MagnitudeLowTriggerFlag) || dataFrameTriggerReason.IsFlagSet(DataFrameTriggerReason.MagnitudeHighTriggerFlag))
				type |= LocalTriggerType.VmagThreshold;
			if (dataFrameTriggerReason.IsFlagSet(DataFrameTriggerReason.PhaseAngleTriggerFlag))
				type |= LocalTriggerType.ExternalTrigger;
			return type;
		}

		public void Stop()
		{
			// The flag is set first, so the FlushNow call below skips the timeout check and does
			// not re-arm the timer.
			_stopping = true;
			Log.Info("Stopping");
			FlushNow();
			// Disposing under the lock keeps disposal from overlapping a flush that holds the
			// lock.
			using (_queueLock.Acquire())
				_flushTimer.Dispose();
		}

		/// <summary>
		/// Timer callback, and called directly by Stop; the state argument is unused. Example: with
		/// FlushTimeout 1 s, a callback 5 s after the last frame forces a flush of the partial
		/// second and re-arms the timer for 2 s.
		/// </summary>
		private void FlushNow(object state = null)
		{
			using (_queueLock.Acquire())
			{
				if (!_stopping)
				{
					// Returns without re-arming; the next frame re-arms the timer.
					if (_timeSinceLastFrame.SecondsElapsed < FlushTimeout.TotalSeconds)
						return;
					Log.Warn("Flushing on watchdog timer (no frames received for 2s)");
				}
				else
				{
					Log.Warn("Flushing any remaining frames");
				}

				FlushFrameQueue(forceFlush: true);
				if (!_stopping)
					_flushTimer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(-1));
			}
		}

		public event EventHandler<ProducedItemEventArgs<List<IRawPacket>>> ItemProduced;

		/// <summary>
		/// Handlers run on the flushing thread, which is either a consumer or the timer thread.
		/// </summary>
		protected virtual void OnItemProduced(List<IRawPacket> packets)
		{
			ItemProduced?.Invoke(this, new ProducedItemEventArgs<List<IRawPacket>>(packets));
		}

		/// <summary>
		/// Pairs a mapping with the position of its target PMU in DistinctTargetPmus.
		/// </summary>
		private class ChannelMappingTargetInfo
		{
			public readonly int TargetIndex;
			public readonly ChannelMapping Mapping;

			public ChannelMappingTargetInfo(int targetIdx, ChannelMapping mapping)
			{
				TargetIndex = targetIdx;
				Mapping = mapping;
			}
		}

		/// <summary>
		/// Groups the mappings of one child PMU by source channel index and collects its target PMU
		/// ids in first-seen order.
		/// </summary>
		private class SinglePmuChannelMappings
		{
			public readonly int PmuId;
			public readonly List<ChannelMappingTargetInfo> Mappings = new List<ChannelMappingTargetInfo>();

			/// <summary>
			/// List indexed by vector position
			/// </summary>
			public readonly List<List<ChannelMappingTargetInfo>> MappingsByIndex = new List<List<ChannelMappingTargetInfo>>();

			public readonly List<int> DistinctTargetPmus = new List<int>();

			public SinglePmuChannelMappings(int pmuId)
			{
				PmuId = pmuId;
			}

			public void AddMapping(ChannelMapping m)
			{
				// Rejects mappings for another child PMU; TargetPmuId must have a value, or .Value
				// throws.
				if (m.ChildPmuId != PmuId)
					throw new InvalidOperationException($"mapping pmu id {m.ChildPmuId} should be {PmuId}");
				if (!DistinctTargetPmus.Contains(m.TargetPmuId.Value))
					DistinctTargetPmus.Add(m.TargetPmuId.Value);
				// IndexOf returns the first occurrence, which is stable because ids are added only
				// once.
				var info = new ChannelMappingTargetInfo(DistinctTargetPmus.IndexOf(m.TargetPmuId.Value), m);

				Mappings.Add(info);
				// Pads with nulls up to the channel index; for example, ChannelIdx 3 on an empty
				// list yields four entries, the first three null.
				while (MappingsByIndex.Count <= m.ChannelIdx)
					MappingsByIndex.Add(null);
				MappingsByIndex[m.ChannelIdx] = MappingsByIndex[m.ChannelIdx] ?? new List<ChannelMappingTargetInfo>();
				MappingsByIndex[m.ChannelIdx].Add(info);
			}
		}

		/// <summary>
		/// Pairs the configuration frame in force when the batch began with the data frames
		/// collected for it.
		/// </summary>
		private class FrameQueue
		{
			private readonly ConfigurationFrame _cfgFrame;
			private readonly List<DataFrame> _dataFrames;

			public ConfigurationFrame ConfigFrame => _cfgFrame;
			public List<DataFrame> DataFrames => _dataFrames;

			public FrameQueue(ConfigurationFrame cfgFrame)
			{
				_dataFrames = new List<DataFrame>();
				_cfgFrame = cfgFrame;
			}
		}

		/// <summary>
		/// Converts a list of vectors in a data cell packet to a list of vectors for use in a raw frame
		/// Expects that voltages are explicitly defined as either V1 (PMSU) or VA/VB/VC (Other PMUs), and that they are "clean" (no sum values, just individual phase components)
		/// For most modern cases it'll be fine
		/// </summary>
		public static IEnumerable<VectorValue> ConvertVectors(IList<Vector> list, ConfigurationFrameCell configCell)
		{
			// Throws when the data cell's phasor count differs from the configuration; in
			// FlushSingle this drops the whole second.
			int nphasors = configCell.PhasorChannels.Count;
			if (list.Count != nphasors)
				throw new ArgumentException($"Number of vectors in data frame ({list.Count}) does not match configuration cell count ({nphasors})");

			for (int i = 0; i < list.Count; i++)
			{
				var channel = configCell.PhasorChannels[i];

				// note: could also use the label, but whatever
				byte? phaseNo = null;
				// Components A, B and C map to phases 1..3 and PositiveNeutral maps to 0; any
				// other component produces no vector.
				switch (channel.Component)
				{
					case PhasorComponentType.PhaseA:
						phaseNo = 1;
						break;

					case PhasorComponentType.PhaseB:
						phaseNo = 2;
						break;

					case PhasorComponentType.PhaseC:
						phaseNo = 3;
						break;

					case PhasorComponentType.PositiveNeutral:
						phaseNo = 0;
						break;
				}
				if (phaseNo != null)
				{
					double re = list[i].Real.CoalesceNaN();
					double im = list[i].Imag.CoalesceNaN();
					// Both branches yield the same vector. This branch can additionally yield a
					// phase-0 copy.
					if (MagicConstants.Hardkodirano("Pelvitia HOPS"))
					{
						var qty = channel.Quantity == PhasorQuantityType.Voltage ? QuantityType.Voltage : QuantityType.Current;
						yield return new VectorValue(qty, phaseNo.Value, re, im);

						// Pelvitia expects positive sequence components to be marked as neutral!
						// dirty hack for RT-LAB
						if (list.Count <= 6 && Settings.Current.C37118.CopyPosSeqToNeutralChannel)
						{
							int rawSourceId = configCell.SourceId == 4 ? 1 : 2; // 4 is pmsu, rest are far away
							if ((channel.Quantity == PhasorQuantityType.Voltage && phaseNo == 1) || (channel.Quantity == PhasorQuantityType.Current && phaseNo == rawSourceId))
							{
								yield return new VectorValue(qty, 0, re, im);
							}
						}
					}
					else
					{
						QuantityType qty = channel.Quantity == PhasorQuantityType.Voltage ? QuantityType.Voltage : QuantityType.Current;
						yield return new VectorValue(qty, phaseNo.Value, re, im);
					}
				}
			}
		}

		/// <summary>
		/// Times lock acquisition and the OnItemProduced step for all instances.
		/// </summary>
		private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(C37118ToAlvedexFrameConverter));
	}
}
