/*
 * Keeps a device's default and current frame rate in a shared speed state object. The default
 * comes from the stored device rate, or else from the first current export-only campaign, or else
 * it is 1. It is read once at construction and again on every tick of a serialized poll timer.
 * User commands can raise the current rate, and each one restarts a watchdog. When more than 15
 * seconds pass without a command, the next poll drops the current rate back to the default.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.FpsManagement
{
	internal class CurrentSpeedManager : IConsumer<IChangeCurrentSpeedUserCommand>, IStoppable, IDisposable
	{
		private readonly PmuLog Log;
		private readonly IFpsManager _fpsManager;
		private readonly ICurrentSpeedStateInternal _currentSpeedState;
		private readonly IRepoFactory _repoFactory;
		private readonly ElapsedTimer _temporarySpeedIncreaseTimer;
		private readonly ElapsedTimer _campaignCheckTimer;
		private readonly int _pmuId;

		/// <summary>
		/// Written at construction and on every poll tick, and read by RestoreSpeedToDefault;
		/// volatile so that a read from another thread sees the latest write.
		/// </summary>
		private volatile byte _defaultFps;
		private readonly Timer _pollTimer;

		public CurrentSpeedManager(int pmuId, IFpsManager fpsManager, ICurrentSpeedStateInternal currentSpeedState, IRepoFactory repoFactory)
		{
			Log = new PmuLog(pmuId, LogManager.GetLogger(typeof(CurrentSpeedManager)));
			_fpsManager = fpsManager;
			_currentSpeedState = currentSpeedState;
			_pmuId = pmuId;
			_repoFactory = repoFactory;

			_temporarySpeedIncreaseTimer = ElapsedTimer.Create(true);
			_campaignCheckTimer = ElapsedTimer.Create(true);

			// Must be set before RestoreSpeedToDefault, which reads this field.
			_defaultFps = GetConfiguredFps();
			RestoreSpeedToDefault();

			_pollTimer = new Timer("CurrentSpeedManager", 3*1000, ConcurrencyMode.Serialized);
			_pollTimer.Elapsed += _pollTimer_Elapsed;
			_pollTimer.Start();
		}

		/// <summary>
		/// The stored device rate takes precedence and 0 means unset. For example, device 0 with
		/// campaign 25 gives 25, and device 0 with no campaign, or with a campaign at 0, gives 1.
		/// </summary>
		private Byte GetConfiguredFps()
		{
			var repo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
			var pmuDevice = repo.GetOrCreatePmuDeviceByNetworkId(_pmuId);
			var persistedFps = pmuDevice.Fps;

			if (persistedFps != 0)
			{
				return (byte)persistedFps;
			}

			using (var session = _repoFactory.OpenSession())
			{
				var campaign = session.GetRepo<ICampaignRepo>()
					.GetCurrentCampaignsForPmu(_pmuId, NotificationType.ExportOnly)
					.FirstOrDefault();
				if (campaign == null || campaign.Fps == 0)
				{
					return 1;
				}
				return campaign.Fps;
			}
		}

		private void _pollTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			_defaultFps = GetConfiguredFps();
			// Keeps the published default in step with configuration changes, even while a
			// temporary increase is active.
			if (_currentSpeedState.DefaultFps.Value != _defaultFps)
			{
				Log.Info("Updating default speed ({0}) to match configured speed ({1} fps)".FormatWith(_currentSpeedState.DefaultFps, _defaultFps));
				_currentSpeedState.DefaultFps = new Fps(_defaultFps);
			}

			if (_currentSpeedState.CurrentFps.Value != _defaultFps)
			{
				// A raised rate is held only while the watchdog stays at 15 seconds or less. For
				// example, a maximum request at 0 s is undone by the first poll after 15 s, unless
				// another request resets the watchdog.
				if (_temporarySpeedIncreaseTimer.SecondsElapsed64 > 15)
				{
					RestoreSpeedToDefault();
				}
			}
		}

		private void RestoreSpeedToDefault()
		{
			// A local copy, so that every check below uses one value even if a poll tick rewrites
			// the field.
			var defaultFps = _defaultFps;

			var currentSpeedNotChanged = _currentSpeedState.CurrentFps.Value == defaultFps;
			// Returns early only when both the current and the default rate already equal the
			// configured value.
			if (currentSpeedNotChanged)
			{
				if (_currentSpeedState.DefaultFps.Value == defaultFps)
				{
					return;
				}
			}

			// Logs the state's values from before the change.
			Log.Info("Restoring current speed ({0}) to default speed ({1} fps)".FormatWith(_currentSpeedState.CurrentFps, _currentSpeedState.DefaultFps));

			var defaultFpsAsFps = new Fps(defaultFps);
			// An invalid configured rate is replaced by the manager's minimum for both the default
			// and the current rate.
			if (!_fpsManager.IsFpsValid(defaultFpsAsFps))
			{
				_currentSpeedState.DefaultFps = _fpsManager.Minimum;
				_currentSpeedState.CurrentFps = _fpsManager.Minimum;
			}
			else
			{
				_currentSpeedState.DefaultFps = defaultFpsAsFps;
				_currentSpeedState.CurrentFps = defaultFpsAsFps;
			}
		}

		#region IConsumer<IChangeCurrentSpeedUserCommand> Members

		/// <summary>
		/// Any other command type is ignored.
		/// </summary>
		public void ConsumeItem(IChangeCurrentSpeedUserCommand item)
		{
			if (item is RequestMaximumCurrentSpeedUserCommand)
			{
				Log.Info("User request: increase current speed ({0}) to maximum ({1})".FormatWith(_currentSpeedState.CurrentFps, _fpsManager.Maximum));

				EnsureCurrentSpeedIsAtLeast(_fpsManager.Maximum);
			}
			else if (item is RequestIncreasedCurrentSpeedUserCommand)
			{
				var increaseCmd = (RequestIncreasedCurrentSpeedUserCommand)item;
				Log.Info("User request: increase current speed ({0}) to ({1} fps)".FormatWith(_currentSpeedState.CurrentFps, increaseCmd.Fps));

				// An invalid rate is only logged, and the watchdog is not reset.
				if (!_fpsManager.IsFpsValueValid((int)increaseCmd.Fps))
				{
					Log.Error("Received user command for changing fps to ", increaseCmd.Fps.ToString(), ", but this speed is invalid for the current grid freq");
				}
				else
				{
					EnsureCurrentSpeedIsAtLeast(new Fps(increaseCmd.Fps));
				}
			}
			else if (item is RestoreNormalCurrentSpeedUserCommand)
			{
				Log.Info("User request: restore speed to default");
				RestoreSpeedToDefault();
			}
		}

		/// <summary>
		/// Never lowers the rate, but always restarts the watchdog. For example, with the current
		/// rate at 50, a request for 25 keeps 50 and extends the temporary period.
		/// </summary>
		private void EnsureCurrentSpeedIsAtLeast(Fps fps)
		{
			if (_currentSpeedState.CurrentFps.Value < fps.Value)
			{
				_currentSpeedState.CurrentFps = fps;
			}

			ResetWatchdog();
		}

		private void ResetWatchdog()
		{
			_temporarySpeedIncreaseTimer.Reset();
		}
		#endregion


		#region IStoppable Members

		/// <summary>
		/// Disposal errors are logged, not thrown.
		/// </summary>
		public void Stop()
		{
			try
			{
				_pollTimer.Dispose();
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		#endregion

		#region IDisposable members

		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					_pollTimer.Dispose();
				}
				catch (Exception ex)
				{
					Log.Error(ex);
				}
			}
		}

		/// <summary>
		/// Dispose(false) does nothing, so the finalizer never touches the timer.
		/// </summary>
		~CurrentSpeedManager()
		{
			Dispose(false);
		}

		#endregion
	}
}
