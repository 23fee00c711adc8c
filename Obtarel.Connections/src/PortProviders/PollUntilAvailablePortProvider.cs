/*
 * Supplies at most one port by asking the subclass's GetAvailablePort on every poll timer tick.
 * When a port is found, the timer is stopped and the port is wrapped in a notifier, opened, kept
 * as the only available port and announced through NewPortAvailable. When that port closes it is
 * dropped, and polling resumes only if the constructor flag allowed it and the provider is still
 * running and not disposed. Start attaches timer handlers, checks once at once and starts the
 * timer if nothing was found. Stop detaches the handlers and closes the held port. _disposeLock
 * serialises the checks, close callbacks, Stop and Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Obtarel.Connections.Ports;
using Obtarel.Threading;
using log4net;
using Obtarel.Timers;

namespace Obtarel.Connections.PortProviders
{
	/// <summary>
	/// Subclasses supply only GetAvailablePort; returning null means nothing is available yet and
	/// the timer keeps ticking.
	/// </summary>
	public abstract class PollUntilAvailablePortProvider : IPortProvider
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(PollUntilAvailablePortProvider));

		#region fields

		/// <summary>
		/// Set by Start and cleared by Stop; a timer tick that sees it false calls Stop again
		/// instead of polling.
		/// </summary>
		private volatile bool _running;
		private volatile bool _attached;
		private readonly Timer _pollTimer;
		/// <summary>
		/// Only when true do a closed port or a failed check restart polling through
		/// RestartPollTimer.
		/// </summary>
		private readonly bool _shouldRestartPollingIfPortClosed;
		/// <summary>
		/// Lets a tick that arrives while a check is still running return at once instead of
		/// overlapping it.
		/// </summary>
		private volatile bool _checking;
		private bool _disposed;
		/// <summary>
		/// Holds zero or one port, because a successful check replaces the whole list with a
		/// one-element list.
		/// </summary>
		private List<INotifyPort> _availablePorts = new List<INotifyPort>();

		#endregion // fields

		#region constructor

		internal PollUntilAvailablePortProvider(bool shouldRestartPollingIfPortClosed = false)
		{
			PollTimerTimeoutMs = 5000;
			_pollTimer = new Timer("PollUntilAvailablePortProvider", 3000, ConcurrencyMode.Serial);
			_shouldRestartPollingIfPortClosed = shouldRestartPollingIfPortClosed;
		}

		#endregion // constructor

		#region private

		// lock for syncing _availablePorts, and setting disposed to true
		private readonly TimedLock _disposeLock = new TimedLock(typeof(PollUntilAvailablePortProvider));

		/// <summary>
		/// When overridden, this method should read from the implementing class's port source and return the first available port
		/// </summary>
		/// <returns></returns>
		protected abstract IPort GetAvailablePort();

		/// <summary>
		/// Gets/Sets the interval, in ms, at which this class should poll for a new port
		/// </summary>
		public double PollTimerIntervalMs
		{
			get { return _pollTimer.Interval; }
			set { _pollTimer.Interval = value; }
		}

		/// <summary>
		/// Gets/Sets the timeout, in ms, for the poll timer task
		/// </summary>
		public Int32 PollTimerTimeoutMs { get; set; }

		private void AttachHandlers()
		{
			// Prevents a second subscription, which would make each tick run two checks.
			if (_attached) return;
			Log4NetExt.Debug(Log, ToString(), ": attaching");
			_attached = true;
			_pollTimer.Disposed += Timer_Disposed;
			_pollTimer.Elapsed += Timer_Elapsed;
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			CheckIfPortAvailable();
		}

		private void CheckIfPortAvailable()
		{
			if (_checking)
			{
				Log4NetExt.Info(Log, ToString(), ": CheckIfPortAvailable, but _checking is already true");
				return;
			}
			// Reached when a tick arrives after _running was cleared; calling Stop detaches the
			// handlers so further ticks stop arriving.
			if (!_running)
			{
				Log4NetExt.Info(Log, ToString(), ": CheckIfPortAvailable, but _running is false");
				Stop();
				return;
			}
			try
			{
				_checking = true;
				Log4NetExt.Info(Log, ToString(), ": trying to connect...");
				// The lock is held across GetAvailablePort, opening the port and raising the
				// event, so Stop, Dispose and close callbacks wait until the check finishes.
				using (_disposeLock.Acquire())
				{
					var port = GetAvailablePort();
					if (port != null)
					{
						Log4NetExt.Info(Log, ToString(), ": connection established to ", port);
						// this traps high-frequency repetitive polling calls to notify us of the existing port. 
						// once we call OnNewPortAvailable, the handler may manipulate objects, causing re-entrant
						// locks, memory faults, and deadlocks.
						_pollTimer.Stop();
						var newPort = PortNotifier.CreateNotifierFor(port);
						newPort.PortClosed += portNotifier_PortClosed;
						// A port the source already opened is not opened twice; IsOpen is read
						// again afterwards because Open may still leave it closed.
						if (!newPort.IsOpen)
						{
							try
							{
								newPort.Open();
							}
							catch
							{
								newPort.PortClosed -= portNotifier_PortClosed;
								ReleasePort(newPort, port);
								throw;
							}
						}
						if (newPort.IsOpen)
						{
							_availablePorts = new List<INotifyPort> {newPort};
							OnNewPortAvailable(newPort);
						}
						else
						{
							// A port that will not stay open is unsubscribed and the timer is
							// restarted directly, without the flag checks RestartPollTimer makes.
							Log4NetExt.Info(Log, ToString(), ": ERROR! Port was immediately closed");
							newPort.PortClosed -= portNotifier_PortClosed;
							ReleasePort(newPort, port);
							_availablePorts.Clear();
							_pollTimer.Start();
						}
					}
					else
					{
						Log4NetExt.Info(Log, ToString(), ": port not available");
					}
				}
			}
			catch (Exception e)
			{
				// If GetAvailablePort throws, the timer is still enabled and RestartPollTimer
				// leaves it alone; if the failure comes after the timer was stopped, polling
				// resumes only when the restart flag is set.
				Log.Error(ToString() + ": Exception while opening port", e);
				RestartPollTimer();
			}
			finally
			{
				_checking = false;
			}
		}

		private static void ReleasePort(INotifyPort notifier, IPort port)
		{
			try { notifier.Close(); } catch (Exception e) { Log.Error(e); }
			var disposableNotifier = notifier as IDisposable;
			if (disposableNotifier != null) disposableNotifier.Dispose();
			var disposablePort = port as IDisposable;
			if (disposablePort != null && !ReferenceEquals(disposablePort, disposableNotifier)) disposablePort.Dispose();
		}

		private void portNotifier_PortClosed(IPort sender, EventArgs args)
		{
			// Runs on the port's thread, so it takes the same lock as CheckIfPortAvailable and
			// Stop before it touches _availablePorts.
			using (_disposeLock.Acquire()) // this is a callback from another thread
			{
				Log4NetExt.Info(Log, sender.ToString(), ": port closed");
				// re-poll for available ports in a bit.
				try
				{
					var port = sender as INotifyPort;
					_availablePorts.Remove(port);
					port.PortClosed -= portNotifier_PortClosed;
					RestartPollTimer();
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
			}
		}

		private void RestartPollTimer()
		{
			if (Log.IsDebugEnabled)
			{
				Log.Debug("Restarting poll timer: _running:{0}, _shouldRestartPollingIfPortClosed:{1}, _disposed:{2}, _pollTimer.Enabled:{3}".FormatWith(_running,_shouldRestartPollingIfPortClosed,_disposed,!_pollTimer.IsDisposed && _pollTimer.Enabled));
			}
			// For example, with the restart flag false a closed port leaves the provider running
			// with an empty list and no further polling. The Enabled test keeps an already running
			// timer from being started again.
			if (_running && _shouldRestartPollingIfPortClosed && !_disposed && !_pollTimer.IsDisposed && !_pollTimer.Enabled)
			{
				_pollTimer.Start();
				Log.Debug("Poll timer was restarted");
			}
			else
			{
				Log.Debug("Poll timer was NOT restarted");
			}
		}

		private void Timer_Disposed(object sender, EventArgs e)
		{
			Log4NetExt.Info(Log, ToString(), ": timer disposed");
			// Losing the timer ends polling, so the provider stops itself and closes its port.
			Stop();
		}

		private void DetachHandlers()
		{
			Log4NetExt.Debug(Log, ToString(), ": detaching");
			_pollTimer.Disposed -= Timer_Disposed;
			_pollTimer.Elapsed -= Timer_Elapsed;
			_attached = false;
		}

		public IList<INotifyPort> GetAllAvailablePorts()
		{
			// While stopped, callers get a new empty list instead of the field.
			return _running?_availablePorts:new List<INotifyPort>();
		}

		/// <summary>
		/// Raised when NewPortAvailable.
		/// </summary>
		[Description("Raised when NewPortAvailable.")]
		public event Action<IPortProvider, INotifyPort> NewPortAvailable;

		/// <summary>
		/// Raises a <see cref="OnNewPortAvailable"/> event.
		/// </summary>
		/// <param name="port"></param>
		[DebuggerStepThrough]
		protected virtual void OnNewPortAvailable(INotifyPort port)
		{
			// Copied to a local so that a listener unsubscribing between the null test and the
			// call cannot cause a null invocation.
			var handler = NewPortAvailable;
			if (handler != null)
			{
				handler(this, port);
			}
			else
			{
				// With no listener the port stays open and listed, and polling stays stopped until
				// the port closes.
				Log.Error("New port available, but no one is listening to PollUntilAvailablePortProvider.OnNewPortAvailable!");
			}
		}

		#endregion // private

		#region public
		public void Start()
		{
			Log4NetExt.Info(Log, "Starting ", GetType());
			AttachHandlers();
			// Handlers are already attached by this point even when the provider is disposed.
			if (_disposed) throw new ObjectDisposedException("PollUntilAvailablePortProvider");
			if (_running) return;
			using (_disposeLock.Acquire())
			{
				_running = true;
				CheckIfPortAvailable();
				// The timer is started only when the immediate check found nothing; otherwise it
				// starts again only after the port closes.
				if (_availablePorts.Count == 0) _pollTimer.Start();
			}
		}

		public void Stop()
		{
			Log4NetExt.Info(Log, "Stopping ", GetType());
			// Handlers are removed and _running is cleared before the lock is taken, so ticks stop
			// and a check already waiting on the lock takes the not-running path.
			DetachHandlers();
			_running = false;
			using (_disposeLock.Acquire())
			{
				try
				{
					_pollTimer.Stop();
				}
				catch
				{
				}
				// Iterates over a copy because closing a port raises PortClosed, and its handler
				// removes the port from this same list.
				foreach (var p in this._availablePorts.ToList()) p.Close();
				_availablePorts.Clear();
			}
		}

		public bool IsActive
		{
			get { return _running; }
		}
		public event EventHandler Disposed = delegate
		{
		};

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			Log.Info("Disposing " + this.GetType().ToString());
			// Checked again inside the lock so two concurrent Dispose calls dispose only once.
			if (_disposed || !disposing) return;
			using (_disposeLock.Acquire())
			{
				if (_disposed) return;
				try
				{
					Stop();
					// Stop has already detached Timer_Disposed, so disposing the timer does not
					// call Stop a second time.
					if (_pollTimer != null) _pollTimer.Dispose();
				}
				catch
				{
				}
				_disposed = true;
			}
			// Raised outside the lock and only by the call that actually disposed the provider.
			Disposed(this, EventArgs.Empty);
		}

		#endregion // public
	}
}
