/*
 * Detects gaps in a PMU's packet counters and drives their recovery by sending requests that set
 * both a real-time ("current") speed and a playback ("flash") speed for one missing range.
 * ConsumeItem, called as packets are assembled, removes each arriving counter from the
 * missing-ranges tracker and updates timers and speed samples under _lock. DoSingleIteration, run
 * by the Worker base every Timeout milliseconds, compares these with the previous iteration. It
 * then decides whether to send the next range, resend, step speeds down, floor them, or request
 * current items only. Every request ends in SendRequest, which clamps both speeds, caps the range
 * length and raises one of the two events.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking.Consumers
{
    using Commands;
    using FpsManagement;
    using global::log4net;
    using Obtarel.Collections;
    using Obtarel.Connections.Commands;
	using Obtarel.Core;
    using Messages;
    using Obtarel.Pmu.Messages;
    using Obtarel.Extensions;
    using Parsers;
    using PmuState;
    using Obtarel.Timers;
    using Obtarel.Threading;
    using Obtarel.Pmu.Entities;
    using System;
    using System.ComponentModel;

	/// <summary>
	/// Monitors incoming packets from PMUs and detects dropped packets. In case packets are missing, it sends requests to the PMU and monitors if packets are still missing. 
	/// </summary>
	internal class PacketMonitor : Worker, IPacketMonitor, IConsumer<IRawPacket>, IConsumer<MissingRequestReceiveError>
	{
		private readonly PmuLog Log;
		private readonly IRepoFactory _repoFactory;
		private readonly ICommandDispatcher _communicator;
		private readonly IPmuContext _pmuContext;
		private readonly IMissingRangesTracker _missingRangesTracker;
		private readonly IFpsManager _speedManager;
		private readonly ICurrentSpeedState _currentSpeedState;
		private readonly IRequestSizeLimiter _requestSizeLimiter;
		private Settings _settings;

		/// <summary>
		/// Target mode seen by the previous iteration; DoSingleIteration compares it with the fresh
		/// value to detect a mode change.
		/// </summary>
		private PmuMode _currentTargetMode;
		/// <summary>
		/// Missing-packet count and its change at the previous iteration. A delta of zero or more
		/// in two consecutive iterations means recovery is not progressing, one of the conditions
		/// for flooring speed.
		/// </summary>
		private long _previousMissingPacketsDelta;
		private long _previousNumberOfMissingPackets;
		/// <summary>
		/// Counts real-time packets (neither Old nor Prehistoric); reset when the target mode
		/// changes.
		/// </summary>
		private long _numberOfReceivedItems;
		/// <summary>
		/// Guards the timers, speed samples and last-frame flag shared between UpdateCounters,
		/// reached from the assembler, and the worker iteration, which holds it while deciding and
		/// sending.
		/// </summary>
		private readonly TimedLock _lock = new TimedLock("CommMonitor");
		/// <summary>
		/// Restarted on each real-time packet, on each old or prehistoric packet, and on each
		/// change of the last requested range, respectively.
		/// </summary>
		private readonly ElapsedTimer _timeOfLastNewPacket = ElapsedTimer.Create();
		private readonly ElapsedTimer _timeOfLastOldPacketReceived = ElapsedTimer.Create();
		private readonly ElapsedTimer _timeOfLastUniqueRangeRequested = ElapsedTimer.Create();
		/// <summary>
		/// Worker period in milliseconds, returned through Timeout: 3000 while idle and 500 once
		/// monitoring is active. It is volatile so the Worker base reads the latest value written
		/// by the iteration.
		/// </summary>
		private volatile int _workerIterationTimerDelay = 3000;
		/// <summary>
		/// Set when an old packet whose counter equals the end of LastRangeSent arrives, so the
		/// next iteration requests the following range without waiting; cleared by every
		/// SendRequest.
		/// </summary>
		private bool _lastFrameFromLastRequestReceived;
		private Range<uint> _lastRangeSent;

		/// <summary>
		/// Assigning a value that differs (by ==) from the current one restarts
		/// _timeOfLastUniqueRangeRequested. Repeated requests for the same range therefore keep
		/// that timer running until SendNextRequest gives up on the range.
		/// </summary>
		private Range<uint> LastRangeSent
		{
			get { return _lastRangeSent; }
			set
			{
				if (_lastRangeSent == value) return;

				_timeOfLastUniqueRangeRequested.Reset();
				_lastRangeSent = value;
			}
		}

		/// <summary>
		/// Represents the speed limit for the current speed
		/// </summary>
		private Fps MinRealTimeSpeed
		{
			// When a next missing range exists and its policy is not Relaxed, the floor drops to
			// the device minimum, so SendRequest may send a real-time speed below the configured
			// current fps. Otherwise the floor is the current fps. Each read calls
			// GetNextMissingRange.
			get
			{
				var nextRange = _missingRangesTracker.GetNextMissingRange();
				if (nextRange != null && (nextRange.Status.Policy != SpeedPolicy.Relaxed))
					return _speedManager.Minimum;
				else
					return _currentSpeedState.CurrentFps;
			}
		}

		/// <summary>
		/// Represents the speed limit for the current speed
		/// </summary>
		private Fps MaxRealTimeSpeed
		{
			get
			{
				// The larger of MinRealTimeSpeed and CurrentFps. Because the floor is either
				// Minimum or CurrentFps, this is CurrentFps unless the device minimum exceeds it.
				if (MinRealTimeSpeed.Value > _currentSpeedState.CurrentFps.Value)
					return MinRealTimeSpeed;
				else
					return _currentSpeedState.CurrentFps;
			}
		}

		/// <summary>
		/// represents the speed limit for the flash playback query 
		/// </summary>
		private Fps MaxFlashSpeed
		{
			get
			{
				// Flash ceiling: the device minimum when requests are limited to 1 fps, otherwise
				// DefaultFps, dropped to the minimum under auto-limiting when new items stream
				// above DefaultFps and at least half the maximum. Example with Minimum 1,
				// DefaultFps 10, Maximum 50: _newItemsSpeed 25 gives 1 (25 > 10 and 25 ≥ 25),
				// while 20 gives 10.
				if (_settings.CommMonitor.LimitDroppedPacketRequestsTo1Fps)
					return _speedManager.Minimum;

				Fps result = _currentSpeedState.DefaultFps;
                if (_settings.CommMonitor.AutoLimitDroppedPacketRequestsWhenCurrentSpeedIsHigh)
				{
					if (result.Value > _speedManager.Minimum.Value)
					{
						if (_newItemsSpeed.Value > _currentSpeedState.DefaultFps.Value)
						{
							if (_newItemsSpeed.Value >= _speedManager.Maximum.Value / 2)
							{
								result = _speedManager.Minimum;
							}
						}
					}
				}

				return result;
			}
		}

		/// <summary>
		/// The speed of the streaming of new packets by the PMU.
		/// </summary>
		private Fps _newItemsSpeed;

		/// <summary>
		/// The speed of the streaming of old packets (playback) by the PMU.
		/// </summary>
		private Fps _oldItemsSpeed;

		/// <summary>
		/// The actual speed of incoming new packets. Differs from <see cref="_newItemsSpeed"/> if the stream started has just begun.
		/// </summary>
		private Fps _lastNewItemsSpeed;

		/// <summary>
		/// The actual speed of incoming old packets.Differs from <see cref="_oldItemsSpeed"/> if the stream started has just begun.
		/// </summary>
		private Fps _lastOldItemsSpeed;

		/// <summary>
		/// Checked before any step that lowers _newItemsSpeed in DecreaseSpeedAndSend and
		/// FloorSpeedAndSend.
		/// </summary>
		private bool AllowedToDecreaseCurrentFps => _settings.CommMonitor.DecreaseCurrentFpsIfConnectionQualityDoesNotImprove;

		/// <summary>
		/// _timeOfRequest restarts on every SendRequest and spaces requests by
		/// MinTimeBetweenAnyTwoRequests. _timeOfDecreaseRequest restarts whenever a decrease is
		/// requested or a lower speed is sent.
		/// </summary>
		private ElapsedTimer _timeOfRequest = ElapsedTimer.Create(false);
		private ElapsedTimer _timeOfDecreaseRequest = ElapsedTimer.Create(false);
		/// <summary>
		/// Message counter of the latest real-time packet, used by SendNextRequest to judge how far
		/// behind a missing range starts.
		/// </summary>
		private long _currentRealTimeCounter;

		/// <summary>
		/// Read from the context on each access, so every comparison uses the context's current
		/// timeout settings.
		/// </summary>
		private Settings.TimeoutSettings TimeoutSettings => _pmuContext.GetTimeoutSettings();


		/// <summary>
		/// Fixed at construction: flash speed is lowered before real-time speed, and the first
		/// request after missing packets appear is sent without lowering any speed.
		/// </summary>
		private readonly Options _options = Options.DecreaseOldPacketsFirst | Options.DoNotDecreaseSpeedForFirstRequest;
		/// <summary>
		/// Last MaxRealTimeSpeed seen by the iteration. It is null until the first active
		/// iteration, so that iteration, and any later change of the ceiling, resets _newItemsSpeed
		/// to the ceiling.
		/// </summary>
		private Fps? _previousMaxSpeed;


		[Flags]
		private enum Options
		{
			None = 0,
			DecreaseOldPacketsFirst = 1 << 0,
			DoNotDecreaseSpeedForFirstRequest = 1 << 1
		}

		public PacketMonitor(IPmuContext pmuContext, ICommandDispatcher communicator, IFpsManager fpsManager, 
			ICurrentSpeedState currentSpeedState, IRepoFactory repoFactory, IMissingRangesTracker missingRangesTracker,
			IRequestSizeLimiter requestSizeLimiter, Settings settings)
		{
			ObjectExt.ThrowIfNull(pmuContext, communicator, fpsManager, currentSpeedState, repoFactory, missingRangesTracker, settings);

			_repoFactory = repoFactory;
			_communicator = communicator;
			_missingRangesTracker = missingRangesTracker;
			_pmuContext = pmuContext;
			_speedManager = fpsManager;
			_currentSpeedState = currentSpeedState;
			Log = _pmuContext.CreateLogger("CommMonitor");
			_settings = settings;
			_requestSizeLimiter = requestSizeLimiter;
			// These must follow the other assignments. MaxRealTimeSpeed reads the tracker, speed
			// manager and speed state, and MaxFlashSpeed reads _settings and _newItemsSpeed, so
			// the new-items speed is set first.
			_newItemsSpeed = MaxRealTimeSpeed;
			_lastNewItemsSpeed = MaxRealTimeSpeed;
			_oldItemsSpeed = MaxFlashSpeed;
			_lastOldItemsSpeed = MaxFlashSpeed;
		}


		/// <summary>
		/// Called by assembler as packets are assembled. Updates packets counters and the last packet arrival time.
		/// </summary>
		public void ConsumeItem(IRawPacket item)
		{
			// Only real-time packets move the counter used to judge range age.
			if (item.IsRealTime())
				_currentRealTimeCounter = item.Timestamp.MessageCounter;

			// Each packet covers one counter, removed as a one-element range; its frame count is
			// passed as the fps it arrived at.
			_missingRangesTracker.RemoveMissingRange(new Range<uint>((uint)item.Timestamp.MessageCounter, (uint)item.Timestamp.MessageCounter), new Fps(item.DataFrames.Length));
			UpdateCounters(item);
		}

        public void ConsumeItem(MissingRequestReceiveError item)
        {
			// The device rejected the last request, so the next range is sent at once without
			// waiting for MinTimeBetweenAnyTwoRequests.
			Log.Error("Instrument did not parse the request properly! (received ", new MissingRequestReceiveErrorParser().Cookie, ")");
			SendNextRequest();
        }



		/// <summary>
		/// contains the number of packets currently missing that must be recovered later
		/// </summary>
		public uint NumberOfMissingPackets
		{
			get
			{
				long numberOfMissingPackets = _missingRangesTracker.NumberOfMissingPackets;
				// A negative tracker count is logged and reported as 0, so the uint cast below
				// never wraps.
				if (numberOfMissingPackets < 0)
				{
					Log.Error("Number of missing packets was negative: ", numberOfMissingPackets.ToString());
					return 0;
				}

				return (uint)numberOfMissingPackets;
			}
		}

		/// <summary>
		/// Update the packet counters.
		/// </summary>
		private void UpdateCounters(IRawPacket packet)
		{
			PacketStatus packetStatus = packet.Status;
			using (_lock.Acquire())
			{
				// Old and prehistoric packets both restart the old-packet timer, but only Old
				// packets update the flash speed sample. Either kind matching the end of
				// LastRangeSent marks the request as finished.
				if (packetStatus.IsFlagSet(PacketStatus.Old) || packetStatus.IsFlagSet(PacketStatus.Prehistoric))
				{
					_timeOfLastOldPacketReceived.Reset();
					if (packetStatus.IsFlagSet(PacketStatus.Old))
					{
						_lastOldItemsSpeed = new Fps(packet.DataFrames.Length);
					}
					if (LastRangeSent != null && packet.Timestamp.MessageCounter == LastRangeSent.End)
					{
						_lastFrameFromLastRequestReceived = true;
						return;
					}
				}
				else
				{
					// Any other packet is real time; its frame count becomes the observed
					// new-items speed.
					_timeOfLastNewPacket.Reset();
					_lastNewItemsSpeed = new Fps(packet.DataFrames.Length);
					_numberOfReceivedItems++;
				}
			}
		}

		/// <summary>
		/// True whenever the tracker offers a next range, independent of NumberOfMissingPackets.
		/// </summary>
		public bool ContainsMissingItems => _missingRangesTracker.GetNextMissingRange() != null;

		protected override int Timeout => _workerIterationTimerDelay;

		/// <summary>
		/// Runs every 3 s while offline or in a non-Obtarel mode and every 500 ms once monitoring
		/// is active.
		/// </summary>
		protected override void DoSingleIteration()
		{
			var lastTargetMode = _currentTargetMode;
			_currentTargetMode = _pmuContext.TargetMode;

			// Unless the target mode is an online Obtarel PMU and the PMU is online, the monitor
			// idles at the 3 s period and sends nothing.
			if (!_currentTargetMode.IsOnlineObtarelPmu())
			{
				_workerIterationTimerDelay = 3000;
				return;
			}

			if (!_pmuContext.IsOnline())
			{
				_workerIterationTimerDelay = 3000;
				return;
			}

			// Target mode is Obtarel but the device is not there yet; a request is sent
			// periodically, no more often than MinTimeBetweenAnyTwoRequests, to push it into that
			// mode.
			if (!_pmuContext.CurrentMode.IsOnlineObtarelPmu())
			{
				if (_timeOfRequest.SecondsElapsed64 >= TimeoutSettings.MinTimeBetweenAnyTwoRequests)
				{
					ResendRequest("Pmu is not in ObtarelPacket mode (dummy request)");
				}
				return;
			}

			// The previous target is updated even on the early returns above, so a change is seen
			// between consecutive iterations. On a change, receive counting and the new-packet
			// timer start fresh.
			if (lastTargetMode != _currentTargetMode)
			{
				_numberOfReceivedItems = 0;
				_timeOfLastNewPacket.Reset();
			}
			// Held for the whole decision, including any request sent, so UpdateCounters cannot
			// change speed samples or the last-frame flag midway.
			using (_lock.Acquire())
			{
				_workerIterationTimerDelay = 500;
				long numberOfMissingPackets = NumberOfMissingPackets;
				// Positive when the gap grew since the previous iteration, negative when recovery
				// progressed.
				long missingPacketsDelta = numberOfMissingPackets - _previousNumberOfMissingPackets;

				bool shouldSendNextRequest = _timeOfRequest.SecondsElapsed64 >= TimeoutSettings.MinTimeBetweenAnyTwoRequests;

				// Starts from the observed real-time speed; a changed ceiling overrides it just
				// below.
				_newItemsSpeed = _lastNewItemsSpeed;

				if (!_previousMaxSpeed.HasValue || _previousMaxSpeed.Value.Value != MaxRealTimeSpeed.Value)
				{
					_previousMaxSpeed = MaxRealTimeSpeed;
					_newItemsSpeed = MaxRealTimeSpeed;
				}

				if (ContainsMissingItems)
				{
					// First iteration with missing packets: flash speed starts at the real-time
					// speed, capped by MaxFlashSpeed, e.g. real-time 25 with a ceiling of 10 gives
					// 10. With the fixed _options the first request is sent without any decrease.
					if (_previousNumberOfMissingPackets == 0)
					{
						_oldItemsSpeed = _newItemsSpeed;
						if (_oldItemsSpeed.Value > MaxFlashSpeed.Value)
							_oldItemsSpeed = MaxFlashSpeed;

						Log.Info("Missing packets detected");
						if (_options.IsFlagSet(Options.DoNotDecreaseSpeedForFirstRequest))
						{
							SendNextRequest();
							_timeOfDecreaseRequest.Reset();
						}
						else
						{
							DecreaseSpeedAndSend("Missing packets detected (allowed to decrese first request)");
						}
					}
					else if (_lastFrameFromLastRequestReceived)
					{
						// The requested range has been fully streamed, so the following range is
						// requested at once, without the MinTimeBetweenAnyTwoRequests wait.
						ResendRequest("Last frame from previous request received");
					}
					else if (shouldSendNextRequest)
					{
						// No old packet for the configured time and the request old enough: resend
						// the range, or step speeds down if the request is older still.
						if (_timeOfLastOldPacketReceived.SecondsElapsed64 > TimeoutSettings.TimeSinceLastOldPacketBeforeResendingFlashRequestInSec	 //did not receive any old packet for a xx seconds
							&& _timeOfRequest.SecondsElapsed64 >= TimeoutSettings.TimeSinceLastRequestBeforeResendingFlashRequestInSec)
						{
							// timeSinceLastNewPacket holds the seconds since the last request,
							// read from _timeOfRequest.
							var timeSinceLastNewPacket = (int)_timeOfRequest.SecondsElapsed;
							if (timeSinceLastNewPacket > TimeoutSettings.TimeSinceLastNewPacketBeforeDecreasingSpeed)
							{
								DecreaseSpeedAndSend($"More than {TimeoutSettings.TimeSinceLastNewPacketBeforeDecreasingSpeed} since last new packet");
							}
							else
							{
								ResendRequest("Haven't received old packets for a while");
							}
						}
						else
						{
							// Otherwise speeds are floored only when the last request is older
							// than the limit, real-time packets arrived within it, and the missing
							// count did not shrink in this iteration or the previous one.
							var secondsSinceLastMissingRequestLimit = TimeoutSettings.TimeBeforeFlooringSpeedIfNoPacketsReceived;

							if (_timeOfRequest.SecondsElapsed64 > secondsSinceLastMissingRequestLimit //It's been a while since we sent a request to the device
								&& _timeOfLastNewPacket.SecondsElapsed64 < secondsSinceLastMissingRequestLimit
								&& _previousMissingPacketsDelta >= 0 && missingPacketsDelta >= 0)
							{
								FloorSpeedAndSend($"No old packet received for >{secondsSinceLastMissingRequestLimit}s");
							}
						}
					}
				}
				else if (_previousNumberOfMissingPackets != 0)
				{
					// If there are no missing packets, request only current packets.
					Log.Info("All old packets received");
					// All ranges are recovered, so flash speed returns to its ceiling and the
					// device is told to stream current items only.
					_previousNumberOfMissingPackets = 0;
					_oldItemsSpeed = MaxFlashSpeed;
					SendCurrentOnlyRequest(_newItemsSpeed);
				}
				else if (shouldSendNextRequest)
				{
					// With no gap, real-time speed is corrected at most once per
					// MinTimeBetweenAnyTwoRequests. It is raised to the floor if below it;
					// otherwise it is set to the ceiling if below or above it.
					if (_lastNewItemsSpeed.Value < MinRealTimeSpeed.Value)
					{
						SendCurrentOnlyRequest(MinRealTimeSpeed);
					}
					else if (_lastNewItemsSpeed.Value < MaxRealTimeSpeed.Value)
					{
						Log.Info("Increasing speed");
						SendCurrentOnlyRequest(MaxRealTimeSpeed);
					}
					else if (_lastNewItemsSpeed.Value > MaxRealTimeSpeed.Value)
					{
						Log.Debug("Current fps (", _lastNewItemsSpeed, ") is larger than maximum (", MaxRealTimeSpeed,")");
						SendCurrentOnlyRequest(MaxRealTimeSpeed);
					}
				}

				// Saved for the next iteration's first-detection and progress checks.
				_previousNumberOfMissingPackets = numberOfMissingPackets;
				_previousMissingPacketsDelta = missingPacketsDelta;
			}
		}


		/// <summary>
		/// Used when files are detached to stop downloading packets form the device.
		/// </summary>
		public void StopFlashPacketsDownload()
		{
			// Cancels playback by sending a current-only request at the last observed real-time
			// speed; the tracker keeps its ranges.
			SendCurrentOnlyRequest(_lastNewItemsSpeed);
		}
		
		/// <summary>
		/// Sends a command ("request") to the PMU to stream current items only at default speed.
		/// </summary>
		private void SendCurrentOnlyRequest(Fps targetNewSpeed)
		{
			// A range starting at uint.MaxValue means no flash range; SendRequest turns it into a
			// Stopped flash speed.
			SendRequest(targetNewSpeed, Fps.Stopped, new Range<uint>(uint.MaxValue, uint.MaxValue));
		}

		/// <summary>
		/// Sends a command ("request") to the PMU to change the old stream speed to minimum.
		/// </summary>
		private void FloorSpeedAndSend(string reason)
		{
			// With DecreaseOldPacketsFirst set, flash speed drops to 1 fps unless already minimal.
			// In that case real-time speed drops to 1 fps if allowed. Both may stay unchanged, yet
			// a request is still sent.
			_timeOfDecreaseRequest.Reset();
			Log.Info("Speed set to MINIMUM requested, reason: ", reason);

			if (_options.IsFlagSet(Options.DecreaseOldPacketsFirst))
			{
				if (!_speedManager.IsMinSpeed(_oldItemsSpeed))
				{
					_oldItemsSpeed = Fps.OnePerSecond;
				}
				else if (AllowedToDecreaseCurrentFps)
				{
                    _newItemsSpeed = Fps.OnePerSecond;
				}
			}
			else
			{
				if (AllowedToDecreaseCurrentFps && !_speedManager.IsMinSpeed(_newItemsSpeed))
				{
					_newItemsSpeed = Fps.OnePerSecond;
				}
				else
				{
					_oldItemsSpeed = Fps.OnePerSecond;
				}
			}


			Log.Info("FloorSpeedAndSend: Current speed is now {0} (default should be {1}). Flash req. speed is now {2}".FormatWith(_newItemsSpeed, _speedManager.Maximum, _oldItemsSpeed));
			SendNextRequest();
		}

		/// <summary>
		/// Sends a command ("request") to the PMU to decrease the speed of new and old items steaming by one step.
		/// </summary>
		private void DecreaseSpeedAndSend(string reason)
		{
			// Applies one Decrease step. Flash speed goes first, but only when the next range has
			// a Relaxed policy; otherwise real-time speed goes, if allowed and above minimum. If
			// neither can move, the request is sent at unchanged speeds.
			_timeOfDecreaseRequest.Reset();
			Log.Info("Speed decrease requested, reason: ", reason);
			var nextRange = _missingRangesTracker.GetNextMissingRange();
			bool nextRangeCanBeRequestedAtLowerSpeed = nextRange != null && nextRange.Status.Policy == SpeedPolicy.Relaxed;
			if (nextRange != null && !nextRangeCanBeRequestedAtLowerSpeed)
				Log.Info("Next missing range does not have a Relaxed speed policy: must decrease new items speed");

			if (_options.IsFlagSet(Options.DecreaseOldPacketsFirst))
			{
				if (!_speedManager.IsMinSpeed(_oldItemsSpeed) && nextRangeCanBeRequestedAtLowerSpeed)
				{
					_oldItemsSpeed = _speedManager.Decrease(_oldItemsSpeed);
				}
				else if (AllowedToDecreaseCurrentFps && !_speedManager.IsMinSpeed(_newItemsSpeed))
				{
					_newItemsSpeed = _speedManager.Decrease(_newItemsSpeed);
					Log.Info("Current speed changed to ", _newItemsSpeed.ToString());
				}
			}
			else
			{
				if (AllowedToDecreaseCurrentFps && !_speedManager.IsMinSpeed(_newItemsSpeed))
				{
					_newItemsSpeed = _speedManager.Decrease(_newItemsSpeed);
					Log.Info("Current speed changed to ", _newItemsSpeed.ToString());
				}
				else if (!_speedManager.IsMinSpeed(_oldItemsSpeed) && nextRangeCanBeRequestedAtLowerSpeed)
				{
					_oldItemsSpeed = _speedManager.Decrease(_oldItemsSpeed);
				}
			}
			

			Log.Info("DecreaseSpeedAndSend: Current speed is now {0} (default should be {1}). Flash req. speed is now {2}".FormatWith(_newItemsSpeed, _speedManager.Maximum, _oldItemsSpeed));
			SendNextRequest();
		}

		private void ResendRequest(string reason)
		{
			Log.Info("Resending request, reason: ", reason);
			SendNextRequest();
		}

		private void SendNextRequest()
		{
			var nextRange = _missingRangesTracker.GetNextMissingRange();
			if (nextRange == null)
			{
				SendCurrentOnlyRequest(_newItemsSpeed); //in general this should never happen
				return;
			}
				

			// A range that is still the one last sent is dropped once it has gone unchanged longer
			// than TimeBeforeGivingUpRequestingOldPacketsInSec. Restarting the timer keeps the
			// recursive call from dropping a second range in the same call.
			uint timeBeforeGivingUp = TimeoutSettings.TimeBeforeGivingUpRequestingOldPacketsInSec;
			if (nextRange.Range == LastRangeSent && _timeOfLastUniqueRangeRequested.SecondsElapsed64 > timeBeforeGivingUp)
			{
				Log.Error("FAILED retrieving frames ", nextRange.Range.ToString(), " from device for last ", timeBeforeGivingUp,
					"s. This range will be ignored, use Obtarel.Logger to request it manually.");
				_missingRangesTracker.RemoveMissingRange(nextRange.Range, nextRange.Status.Fps);
				_timeOfLastUniqueRangeRequested.Reset();
				SendNextRequest();
				return;
			}

			Range<uint> rangeToRequest = nextRange.Range;
			Fps requestedSpeed = nextRange.Status.Fps;
			// Only Relaxed ranges above 1 fps are slowed. A range starting more than the
			// configured minutes times 60 counters behind the latest real-time counter goes to 1
			// fps; otherwise the speed is capped by _oldItemsSpeed. Example: 10 minutes gives 600;
			// current 5000 and start 4000 differ by 1000 > 600, so 1 fps. Other ranges keep their
			// own fps.
			if (nextRange.Status.Policy == SpeedPolicy.Relaxed && requestedSpeed.Value > 1)
			{
				if (TimeoutSettings.LimitDroppedPacketRequestsTo1FpsIfTooOld)
				{
					int limitInSeconds = TimeoutSettings.LimitDroppedPacketRequestsTo1FpsIfTooOldMinutes * 60;
					if (_currentRealTimeCounter > rangeToRequest.Start && _currentRealTimeCounter - rangeToRequest.Start > limitInSeconds)
					{
						Log.Debug("This range is older than threshold, limiting request to 1fps");
						requestedSpeed = Fps.OnePerSecond;
					}
					else if (requestedSpeed.Value > _oldItemsSpeed.Value)
						requestedSpeed = _oldItemsSpeed;
				}
				else
				{
					if(requestedSpeed.Value > _oldItemsSpeed.Value)
						requestedSpeed = _oldItemsSpeed;
				}
			}

            Log.Debug("Next flash range to request is ", nextRange.ToString(), ", actual requested speed is ", requestedSpeed.ToString());
			SendRequest(_newItemsSpeed, requestedSpeed, rangeToRequest);
		}

		/// <summary>
		/// Sends a command ("request") to the PMU to transmit the specified items at the required speed.
		/// </summary>
		private void SendRequest(Fps currentFps, Fps flashFps, Range<uint> itemsToCollect)
		{
			// Restarting the request timer first means any sent request, even a repeat of the same
			// range, defers the next one by MinTimeBetweenAnyTwoRequests.
			_timeOfRequest.Reset();

			// Real-time speed is adjusted in order: raised to the floor, Stopped replaced by 1
			// fps, capped at the device maximum or replaced by the minimum if invalid, then capped
			// at MaxRealTimeSpeed.
			if (currentFps.Value < MinRealTimeSpeed.Value)
				currentFps = MinRealTimeSpeed;

			// A request below the last observed speeds counts as a decrease and restarts
			// _timeOfDecreaseRequest.
			if (currentFps.Value < _lastNewItemsSpeed.Value || flashFps.Value < _lastOldItemsSpeed.Value)
				_timeOfDecreaseRequest.Reset();

			if (currentFps.IsStopped())
			{
				currentFps = Fps.OnePerSecond;
			}

			if (currentFps.Value > _speedManager.Maximum.Value)
			{
				Log.Info("Current speed ({0}) is larger than the max speed for this grid frequency ({1}) and will be limited".FormatWith(currentFps, _speedManager.Maximum));
				currentFps = _speedManager.Maximum;
			}
			else if (!_speedManager.IsFpsValid(currentFps))
			{
				Log.Warn("Invalid current speed for this device: {0} at {1} Hz".FormatWith(currentFps, _pmuContext.GridFrequency));
				currentFps = _speedManager.Minimum;
			}

			if (currentFps.Value > MaxRealTimeSpeed.Value)
			{
				Log.Info("Current speed ({0}) is larger than maximum currently allowed real time speed ({1}) and will be limited".FormatWith(currentFps, MaxRealTimeSpeed));
				currentFps = MaxRealTimeSpeed;
			}

			// Flash speed gets the same device-maximum and validity checks.
			if (flashFps.Value > _speedManager.Maximum.Value)
			{
				Log.Info("Flash speed ({0}) is larger than the max speed for this grid frequency ({1}) and will be limited".FormatWith(flashFps, _speedManager.Maximum));
				flashFps = _speedManager.Maximum;
			}
			else if (!_speedManager.IsFpsValid(flashFps))
			{
				Log.Warn("Invalid flash req. speed for this device: {0} at {1} Hz".FormatWith(flashFps, _pmuContext.GridFrequency));
				flashFps = _speedManager.Minimum;
			}

			if (flashFps.Equals(Fps.Stopped) && itemsToCollect != null && itemsToCollect.Start != uint.MaxValue)
			{
				Log.Warn("Request states that speed should be zero, but request range is not 0xFFFFFFFF");
			}

			if (itemsToCollect == null || flashFps.Equals(Fps.Stopped))
				itemsToCollect = new Range<uint>(uint.MaxValue, uint.MaxValue);

			// Whatever the checks above did to flashFps, a range starting at uint.MaxValue forces
			// it back to Stopped and clears LastRangeSent.
			if (itemsToCollect.Start == uint.MaxValue)
			{
				flashFps = Fps.Stopped;
				LastRangeSent = null;
			}
			else // a flash range is requested
			{
				int maxRequestSize = _requestSizeLimiter.GetRequestLength(flashFps);
				Log.Info("Max request size should be ", maxRequestSize.ToString());

				// Long ranges are cut to the limiter's length for this flash speed. With a limit
				// of 300, range 1000–2000 (1001 items) becomes 1000–1299; the rest stays in the
				// tracker for later requests.
				if (itemsToCollect.End - itemsToCollect.Start + 1 > maxRequestSize)
				{
					// If the range we're asking for is too large, we limit it to reduce the download time and avoid appearing unresponsive for too long
					itemsToCollect = itemsToCollect.MoveEnd(itemsToCollect.Start + (uint)maxRequestSize - 1);
				}
				LastRangeSent = itemsToCollect;
			}


			// Cleared before sending so the completion flag refers only to this request.
			_lastFrameFromLastRequestReceived = false;
			Log.Debug("Requesting: current:", currentFps, ", flash:", flashFps, ", ", itemsToCollect);

			_communicator.SendRequest(new MissingItemsRequestCommand(currentFps, flashFps, itemsToCollect));

			// Exactly one event follows each sent request: MissingRangeRequested with the final
			// range and flash speed, or OnlyCurrentItemsRequested.
			if (!flashFps.IsStopped())
			{
				OnOldItemRequested(itemsToCollect, flashFps);
			}
			else
			{
				OnOnlyCurrentItemsRequested();
			}
		}


        /// <summary>
        /// Raised when OldItemRequested.
        /// </summary>
        [Description("Raised when OldItemRequested.")]
        public event Action<Range<uint>, Fps> MissingRangeRequested;

        /// <summary>
        /// Called when OldItemRequested.
        /// </summary>
        protected void OnOldItemRequested(Range<uint> range, Fps speed)
        {
            MissingRangeRequested?.Invoke(range, speed);
        }

        /// <summary>
        /// Raised when OnlyCurrentItemsRequested.
        /// </summary>
	    public event EventHandler OnlyCurrentItemsRequested;

	    /// <summary>
        /// Called when OnlyCurrentItemsRequested.
        /// </summary>
	    [System.Diagnostics.DebuggerStepThrough]
	    protected virtual void OnOnlyCurrentItemsRequested()
	    {
	        OnlyCurrentItemsRequested?.Invoke(this, EventArgs.Empty);
	    }
	}
}
