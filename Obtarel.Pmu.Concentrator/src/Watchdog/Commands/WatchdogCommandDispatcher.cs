using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections;
using Obtarel.Connections.Commands;
using Obtarel.Core;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Timers;
using System.Threading;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Watchdog.Commands
{
	/// <summary>
	/// This is class for sending commands to target device, specifically PING and DISCONNECTED messages.
	/// Two sending modes are implemented - direct sending and queue sending.
	/// It also handles sending automatic PINGs (keep-alive) when app is idle.
	/// </summary>
	public class WatchdogCommandDispatcher : ICommandDispatcher, ISimpleCommandDispatcher, ICommandSentNotifier, IDisposable
	{
		private readonly PmuLog Log;
		private readonly ICommandDispatcher _parent;
		private readonly IPmuContext _pmuContext;
		private readonly Thread _bgThread;

		private volatile bool _stopped;

		private Settings _settings;
		/// <summary>
		/// Being a byte, the counter wraps from 255 back to 0.
		/// </summary>
		private volatile byte _counter = 0;
		private volatile bool _disconnecting = false;
		private volatile bool _disconnectRequestQueued = false;
		#region Nested classes

		public interface IOptions : IParserOptions
		{
			bool SupportsPingMessageWithIncreasingCounter { get; }
		}
		#endregion

		#region Construction and Destruction

		public WatchdogCommandDispatcher(IPmuContext pmuContext, ICommandDispatcher actualDispatcher)
			: this(pmuContext, actualDispatcher, SettingsHelper<Settings>.Current)
		{ }

		public WatchdogCommandDispatcher(IPmuContext pmuContext, ICommandDispatcher actualDispatcher, Settings settings)
		{
			new {pmuContext, actualDispatcher, settings}.ThrowIfNull();

			_parent = actualDispatcher;
			_pmuContext = pmuContext;
			_settings = settings;
			Log = _pmuContext.CreateLogger("WatchdogCommandDispatcher");
			_bgThread = ThreadManager.CreateNew(BackgroundSend, "WatchdogCommandDispatcher");			
			_bgThread.Start();
		}
		#endregion

		protected double DelayBetweenCommandsInSeconds
		{
			get
			{
				// Devices that need super-cookie wrapping are paced at 0.1 s between commands, all
				// others at 1 s.
				if (_pmuContext.Capabilities.OutgoingAlvedexPacketsMustBeWrappedInSuperCookie)
					return 0.1;

				return 1d;
			}
		}
		protected int IdleTimeBeforePingInMs
		{
			get
			{
				return _pmuContext.GetTimeoutSettings().PingKeepAliveTimeInMs;
			}
		}

		private readonly Queue<CommandInfo> _commandQueue = new Queue<CommandInfo>();
		private readonly object _queueLock = new object();
		private readonly object _portLock = new object();
		private readonly AutoResetEvent _itemProducedEvent = new AutoResetEvent(false);
		private ElapsedTimer _timeLastSent = ElapsedTimer.Create();
		private ElapsedTimer _disconnectRequestSentTime = ElapsedTimer.Create(true);

		#region Sending

		/// <summary>
		/// Runs on its own thread. It paces queued commands at least DelayBetweenCommandsInSeconds
		/// apart and sends a keep-alive ping when the link has been idle.
		/// </summary>
		private void BackgroundSend()
		{
			while (!_stopped)
			{
				// Wakes either when a command is signalled or after one delay period, so idle
				// pings are still checked with an empty queue.
				_itemProducedEvent.WaitOne((int) (DelayBetweenCommandsInSeconds*1000));
				// After Stop the loop keeps going only while a disconnect request still has to go
				// out.
				if (_stopped && !_disconnectRequestQueued)
					return;

				// if not, timeout has expired -> test the delay between commands
				while (_timeLastSent.SecondsElapsed < DelayBetweenCommandsInSeconds && !_stopped)
					Thread.Sleep(10);

				if (_stopped && !_disconnectRequestQueued)
					return;

				var item = (CommandInfo) null;
				lock (_queueLock)
				{
					// More than 6 waiting commands means sending lags behind; at most the first 10
					// are listed in the log.
					if (_commandQueue.Count > 6)
					{
						using (var wrapper = StringBuilderPool.GetPooledObject2k("BackgroundSend"))
						{
							var sb = wrapper.Object;

							sb.AppendLine("Warning! {0} queued commands, delay between sending is {1}s. Commands in queue:"
								.FormatWith(_commandQueue.Count, DelayBetweenCommandsInSeconds));
							foreach (var cmd in _commandQueue
								.Take(10)
								.Select((val, idx) => new {val, idx}))
							{
								sb.Append("- ");
								sb.Append(cmd.idx + 1);
								sb.Append(". ");
								sb.AppendLine(cmd.val.ToStringSafe());
							}

							Log.Warn(sb.ToString());
						}
					}

					// try to get and dequeue top command in the queue
					if (_commandQueue.Count > 0)
						item = _commandQueue.Dequeue();

					// Checked after the dequeue, so the queue is dropped only when over 100
					// commands remain.
					if (_commandQueue.Count > 100)
					{
						// something really bad is happening
						Log.Error("More than 100 messages in command queue, clearing queue!");
						_commandQueue.Clear();
					}
				}

				if (item != null)
				{
					// we dequeue the command and then send it
					// so there's a tiny bit of time that we are preventing the second disconnect request from being queued
					// that's ok. Second request would contain the same information and would be ignored on the other side anyway (same device ID)
					// but let's make sure we don't queue two, just in case
					if (item.Command is DisconnectRequestCommand)
					{
						_disconnectRequestQueued = false;
						_disconnectRequestSentTime.Reset();
					}
					SendCommandSafe(item);
				}

				if (ShouldPingToKeepAlive)
				{
					// Integer division: a keep-alive time of 2500 ms gives 2, so the ping goes out
					// after 2 s rather than 2.5 s.
					if (_timeLastSent.SecondsElapsed >= IdleTimeBeforePingInMs/1000)
						Ping();
				}
			}
		}

		private bool ShouldPingToKeepAlive
		{
			get { return _pmuContext.ReceivedAnyValidData && _pmuContext.TargetMode.IsOnlineObtarelPmu(); }
		}

		/// <summary>
		/// A wrapper to be applied on the command before it is sent directly to parent
		/// </summary>
		public Func<IPortCommand, IPortCommand> Wrapper
		{
			get { return _parent.Wrapper; }
			set { _parent.Wrapper = value; }
		}

		private void Ping()
		{				
			if (_pmuContext.Capabilities.SupportsPingMessageWithIncreasingCounter)
			{

				// The counter goes up only when a numbered ping is built, whether or not the send
				// succeeds.
				SendCommandSafe(new OwnCommandInfo(new NumberedPingCommand(_counter++)));
			}
			else
			{
				SendCommandSafe(new OwnCommandInfo(new PingCommand()));
			}
		}

		/// <summary>
		/// Failures are logged and never thrown, so the background loop survives port errors. The
		/// idle timer is reset only after a successful send.
		/// </summary>
		private void SendCommandSafe(CommandInfo command)
		{
			var cmd = command.Command;
			try
			{
				// Serializes writes from the background thread and from NoQueueing sends made by
				// callers.
				lock (_portLock)
				{
					Log.Debug("Sending command: ", command);
					_parent.SendRequest(cmd);
				}

				_timeLastSent.Reset();
				OnCommandSent(cmd);
			}
			catch (Exception ex)
			{
				var commandInfo = "cannot get command info";
				try
				{
					commandInfo = command.ToString();
				}
				catch (Exception innerEx)
				{
					Log.Error(innerEx);
				}
				
				Log.Error("Error while sending command: " + commandInfo, ex);
			}
		}

		#region Nested classes

		private class CommandInfo
		{
			#region Fields and Properties

			private readonly int _threadId;
			public int ThreadID
			{
				get { return _threadId; }
			}

			private readonly IPortCommand _command;
			public IPortCommand Command
			{
				get { return _command; }
			}

			private readonly DateTime _timeRequested;
			public DateTime TimeRequested
			{
				get { return _timeRequested; }
			}
			#endregion

			public CommandInfo(IPortCommand cmd)
			{
				cmd.ThrowIfNull("cmd");
				// This is a way how to find out which thread queued this command
				_threadId = Thread.CurrentThread.ManagedThreadId;
				// Stored as local time only for the log text.
				_timeRequested = TimeProvider.UtcNow.ToLocalTime();

				_command = cmd;
			}
			public override string ToString()
			{
				return "{0}, queued by thread [{1,3}] on {2:yy-MM-dd HH:mm:ss.fff}".FormatWith(
					_command.ToString(), _threadId, _timeRequested);
			}
		}

		/// <summary>
		/// For the dispatcher's own pings, so the log leaves out the thread and time details.
		/// </summary>
		private class OwnCommandInfo : CommandInfo
		{
			public OwnCommandInfo(IPortCommand cmd)
				: base(cmd)
			{ }

			public override string ToString()
			{
				return Command.ToString();
			}
		}
		#endregion
		#endregion

		#region ICommandDispatcher Members
		/// <summary>
		/// Ignored after Stop. A disconnect request clears earlier queued commands and then goes
		/// through the same gating as any other command.
		/// </summary>
		public void SendRequest(IPortCommand command)
		{
			if (_stopped)
				return;

			var cmdInfo = new CommandInfo(command);
			lock (_queueLock)
			{
				if (command is DisconnectRequestCommand)
				{
					// empty the command queue
					// none of the commands will be sent anyway
					_commandQueue.Clear();

					// to be on the safe side, we are also opening the window to enqueue 
					// the sending of the disconnect request... that way the outside world can wait until sent
					_disconnecting = true;
					_disconnectRequestQueued = true;
					_disconnectRequestSentTime = ElapsedTimer.Create(true);							
					var reason = ((DisconnectRequestCommand) command).Reason;
					Log.Warn("Disconnect notification queued for sending (reason: ", reason.ToString(), ")");
				}

				// does the command have a special option for sending immediately (not using queue)
				if (command.Options.Contains(CommandOptions.NoQueueing))
				{
					Log.Info(command.ToString(), " will be sent immediatelly (no queueing)");
					// Sent on the caller's thread while the queue lock is held.
					SendCommandSafe(cmdInfo);
					if (command is DisconnectRequestCommand)
					{
						_disconnectRequestQueued = false;
						_disconnectRequestSentTime.Reset();
					}
				}
				else
				{
					// A command rejected here is dropped, not kept for later.
					if (!_pmuContext.IsFunctionalityKnown()
						&& !command.Options.Contains(CommandOptions.CanSendBeforeFunctionalityKnown))
					{
						Log.Warn(command.ToString(), " was queued but will be NOT be sent (HELLO/FUNC not yet received)");
						if (command is DisconnectRequestCommand)
							_disconnectRequestQueued = false;
						return;
					}

					if (_pmuContext.TargetMode == PmuMode.FlashUploading
						&& !command.Options.Contains(CommandOptions.CanSendDuringFlashUpload))
					{
						Log.Warn(command.ToString(), " was queued but will be NOT be sent (not allowed during flash upload)");
						if (command is DisconnectRequestCommand)
							_disconnectRequestQueued = false;
						return;
					}

					_commandQueue.Enqueue(cmdInfo);

					// we want to signal the event only when we actually need to send a command immediately (time-wise)
					// e.g. - command is queued by main(session) thread, but the timer is more than 0.2 seconds ago
					//      - then we signal immediately so the command is sent out
					if (_timeLastSent.SecondsElapsed + 0.01 >= DelayBetweenCommandsInSeconds)
						_itemProducedEvent.Set();
				}
			}
		}

		protected virtual void OnCommandSent(IPortCommand command)
		{
			var handler = CommandSent;
			if (handler != null) handler(this, new SentCommandInfo(command));
		}

		public event Action<ICommandSentNotifier, SentCommandInfo> CommandSent;

		#endregion

		#region ICloseable Members

		/// <summary>
		/// Without a pending disconnect the parent stops at once. With one, Stop waits up to about
		/// 1 s for it to be sent, then lingers until 2 s have passed since it went out.
		/// </summary>
		public void Stop()
		{
			_stopped = true;

			// in case the queue is empty and the background thread is waiting for an event
			_itemProducedEvent.Set();

			// disconnect request was queued
			lock (_queueLock)
			{
				if (!_disconnecting)
				{
					// not disconnecting, just stop the dispatcher and we're done
					_parent.Stop();
					return;
				}
			}

			Log.Debug("Disconnect command was recently queued");
			
			// wait until it's sent
			if (_disconnectRequestQueued)
			{
				Log.Debug("Waiting until it is sent");
				// wait max 1 second -- should never take this long
				var count = 10;
				while (_disconnectRequestQueued && count-- > 0)
					Thread.Sleep(100);
			}
			else
			{
				Log.Debug("Request was sent");
			}

			Log.Debug("Lingering shortly...");
			// Gives the device time to receive the notice before the port closes.
			while (_disconnectRequestSentTime.SecondsElapsed < _secondsToLinger)
			{
				Thread.Sleep(100);
			}
			_parent.Stop();
			Log.Debug("Parent stopped");
		}
		/// <summary>
		/// how long to wait right after the disconnect request is sent
		/// </summary>
		private const int _secondsToLinger = 2;
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Disposes only the wake event; the background thread is ended by Stop, not here.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				_itemProducedEvent.Dispose();
			}
		}
		#endregion
	}
}
