using System;
using System.Threading;
using Obtarel.Connections.Commands;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Harmonics.Consumers;
using Obtarel.Pmu.Concentrator.PacketTracking.Consumers;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.UserRequests;
using Obtarel.Pmu.Data;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Timer = Obtarel.Timers.ElapsedTimer;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Watches packets after a device connects and resets all packet tracking if the device keeps
	/// sending only old frames.
	/// </summary>
	internal class MeasurementGroupManager : IConsumer<IRawPacket>, IStoppable,
		IConsumer<ReinitPacketTrackerMapUserCommand>
	{
		private readonly PmuLog Log;


		private readonly ICompositeParserConsumer _mainInputParser;
		private readonly IPmuContext _pmuContext;
		private readonly IPacketMonitor _packetMonitor;
		private readonly IMemoryTracker _memoryTracker;
		private readonly IPacketMapManager _packetMapManager;
		private readonly IMissingRangesTracker _missingRangesTracker;
		private readonly ICommandDispatcher _commandDispatcher;
		private readonly IRepoFactory _repoFactory;
		private readonly IUserCommandDispatcher _userCommandDispatcher;
		private readonly IHarmonicListDownloader _harmListDownloader;
		private readonly DroppedPacketTracker _droppedPacketTracker;
		private readonly Settings _settings;

		/// <summary>
		/// Volatile because it is set from packet consumption and cleared by the reinit worker
		/// thread.
		/// </summary>
		private volatile bool _doNotCheckAnymore;
		private long _numberOfOldItems;
		private Timer _timeOfDeviceConnect = Timer.Create(true);
		private Timer _timeOfLastRequest = Timer.Create(true);

		/// <summary>Creates and wires-up all packet-tracking components for a PMU context.</summary>
		/// <param name="ctx">The PMU context.</param>
		/// <param name="mainInputParser">The parser that reads raw packets from the device.</param>
		/// <param name="monitor">The packet downloader/monitor consumer.</param>
		/// <param name="droppedPacketTracker">Tracks dropped packets reported by the device.</param>
		/// <param name="memoryTracker">The device memory status consumer.</param>
		/// <param name="packetMapManager">The flash packet map manager.</param>
		/// <param name="rangesTracker">The missing-ranges tracker.</param>
		/// <param name="dispatcher">The command dispatcher used to fire requests to the device.</param>
		/// <param name="repoFactory">Factory used to create database sessions.</param>
		/// <param name="userCommandDispatcher">The user-command dispatcher.</param>
		/// <param name="harmListDownloader">The harmonics list downloader.</param>
		/// <param name="settings">Application settings.</param>
		public MeasurementGroupManager(IPmuContext ctx, ICompositeParserConsumer mainInputParser,
			IPacketMonitor monitor, DroppedPacketTracker droppedPacketTracker, IMemoryTracker memoryTracker,
			IPacketMapManager packetMapManager, IMissingRangesTracker rangesTracker, ICommandDispatcher dispatcher,
			IRepoFactory repoFactory, IUserCommandDispatcher userCommandDispatcher,
			IHarmonicListDownloader harmListDownloader, Settings settings)
		{
			Log = ctx.CreateLogger(typeof(MeasurementGroupManager));

			_pmuContext = ctx;
			_mainInputParser = mainInputParser;
			_packetMonitor = monitor;
			_droppedPacketTracker = droppedPacketTracker;
			_memoryTracker = memoryTracker;
			_packetMapManager = packetMapManager;

			_missingRangesTracker = rangesTracker;
			_commandDispatcher = dispatcher;
			_userCommandDispatcher = userCommandDispatcher;
			_harmListDownloader = harmListDownloader;
			_repoFactory = repoFactory;
			_settings = settings;
		}

		/// <summary>
		/// Stops the packet monitor, then clears the DB and restarts.
		/// </summary>
		public void FullReinitPacketTracking()
		{
			// Reinit applies only to online PMUs; in other target modes it does nothing.
			if (!_pmuContext.TargetMode.IsOnlineObtarelPmu())
			{
				return;
			}
			Log.Warn("Full packet tracking reinit requested! Frame counter table will be deleted!");
			Log.Warn("Stopping input parser...");
			// The parser is stopped first so no new packets update the trackers while they are
			// being cleared.
			_mainInputParser.Stop();
			_missingRangesTracker.RemoveAllMissingRanges();
			_harmListDownloader.ClearList();
			_packetMonitor.StopFlashPacketsDownload();
			ThreadManager.CreateAndStart(() =>
			{
				// Waits twice the logger's longest flush interval so pending frame writes land
				// before the table is cleared, and are removed with it.
				Thread.Sleep(SettingsHelper<Data.Settings>.Current.Logger.MaximumTimeBetweenFlushesInMs*2);
				ClearFrameRepoAndMissingRanges();
			}, "FullReinitPacketTracking");
		}


		/// <summary>
		/// Clears the packet database and local packet trackers.
		/// </summary>
		public void ClearFrameRepoAndMissingRanges()
		{
			try
			{
				var pmuId = _pmuContext.PmuId;
				Log.Warn("Clearing map...");
				_missingRangesTracker.RemoveAllMissingRanges();
				_harmListDownloader.ClearList();
				_packetMonitor.StopFlashPacketsDownload();
				// The in-memory trackers are reset before the frame table is cleared; the
				// disconnect comes last so the device reconnects against empty state.
				_memoryTracker.Reset();
				_packetMapManager.Reset();
				_droppedPacketTracker.Reset();
				_timeOfLastRequest.Reset();
				Log.Warn("Dropping database...");
				using (var session = _repoFactory.OpenSession())
				{
					session.GetRepo<IFrameInfoRepo>().ClearRepoForPmuId(pmuId);
				}
				Log.Warn("Forcing PMU disconnect...");
				_userCommandDispatcher.Execute(new DisconnectUserCommand());

				// Re-arms the old-packet check for the next connection; the counter and connect
				// timer are reset as well.
				_numberOfOldItems = 0;
				_timeOfDeviceConnect.Reset();
				_doNotCheckAnymore = false;
			}
			catch (Exception ex)
			{
				// Failures are only logged, so a partial clear leaves some trackers reset and
				// others not.
				Log.Error(ex);
			}
		}

		/// <summary>Inspects a live packet to detect sustained receipt of old packets and triggers a full reinit when stuck.</summary>
		/// <param name="item">The raw packet just parsed from the device.</param>
		public void ConsumeItem(IRawPacket item)
		{
			if (_doNotCheckAnymore)
			{
				return;
			}

			if (!item.IsValid())
			{
				return;
			}

			// One live packet proves the device sends new data, so checking stops until the next
			// reinit.
			if (item.IsRealTime())
			{
				// As soon as we get a live packet, we won't do anything anymore.
				_doNotCheckAnymore = true;
				return;
			}

			// Inverted packets count as old unless they are also flagged new or as a message
			// counter reset.
			if (item.Status.HasFlag(PacketStatus.Inverted)
			    && !item.Status.IsAnyFlagSet(PacketStatus.NewPacket | PacketStatus.MessageCounterReset))
			{
				_numberOfOldItems++;

				// Warns only after 30 seconds connected and 30 old packets, then once per 10 more,
				// so the log is not flooded.
				if (_timeOfDeviceConnect.SecondsElapsed64 > 30
				    && _numberOfOldItems > 30
				    && _numberOfOldItems % 10 == 0)
				{
					Log.Warn("WARNING! Only old packets were received from the device (", _numberOfOldItems.ToString(),
						" old items, 0 new items, device connected ", _timeOfDeviceConnect.SecondsElapsed64.ToString(),
						" seconds ago). MAP WILL BE REINITIALIZED AFTER ",
						_settings.CommMonitor.TimeBeforeAutoCreatingNewMeasurementGroupInSec.ToString(),
						" SECONDS!");
				}
			}

			// The same setting bounds the old-packet count and both timers. Reinit also needs the
			// last request to be older than the limit; that timer is reset on clear.
			var timeLimit = _settings.CommMonitor.TimeBeforeAutoCreatingNewMeasurementGroupInSec;
			if (_numberOfOldItems > timeLimit
			    && _timeOfDeviceConnect.SecondsElapsed64 > timeLimit
			    && _timeOfLastRequest.SecondsElapsed64 > timeLimit
				)
			{
				Log.Error(
					"ERROR! No new packets received since device connected (", _timeOfDeviceConnect.SecondsElapsed64.ToString(),
					" seconds ago). I will reinit the tracker map.");
				FullReinitPacketTracking();
			}
		}

		/// <summary>Stops the consumer. No-op; this consumer has no background work to stop.</summary>
		public void Stop()
		{
		}

		/// <summary>Handles a user-requested full reinit of the packet-tracker map.</summary>
		/// <param name="item">The reinit request.</param>
		public void ConsumeItem(ReinitPacketTrackerMapUserCommand item)
		{
			Log.Warn("User request: FULL PACKET MAP REINIT");
			FullReinitPacketTracking();
		}
	}
}
