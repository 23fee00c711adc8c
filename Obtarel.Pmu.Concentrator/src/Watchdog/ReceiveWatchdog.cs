/*
 * Restarts a watchdog timer whenever the port produces data. If the timer expires first, it raises
 * WatchdogTimeout with the context and port, then stops the port. Start must be called to arm the
 * timer. Stop unsubscribes from the port and disposes the timer. Ports of type TCP client or TCP
 * server are marked disabled, and for them WatchdogTimeInSec reports int.MaxValue.
 */
using System;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Connections.Ports;
using Obtarel.Timers;
using Obtarel.Threading;
using Obtarel.Pmu.Parsing;

namespace Obtarel.Pmu.Concentrator.Watchdog
{
	/// <summary>
	/// Class for watching whether the client sends the frames in right time intervals.
	/// As it working based on timeout and is restarted each time any frame is received.
	/// If client dosses NOT respond in certain timeout, the context is stopped.
	/// </summary>
	public class ReceiveWatchdog : IReceiveWatchdog
	{
		private readonly bool _disabled;

		protected int WatchdogTimeInSec
		{
			get { return _disabled ? int.MaxValue : _watchdogTimeoutInSeconds; }
		}
		private readonly PmuLog Log;		
		private readonly IPortDataProducer _port;
		private readonly WatchdogTimer _timer;
		private readonly int _watchdogTimeoutInSeconds;
		public event EventHandler<TimeoutEventArgs> WatchdogTimeout = delegate { };
		private readonly IPmuContext _ctx;
		public ReceiveWatchdog(IPortDataProducer port, IPmuContext context, int watchdogTimeoutInSeconds)
		{			
			port.ThrowIfNull("port");
			context.ThrowIfNull("context");						
			_port = port;			
			_ctx = context;
			_disabled = (_port.DataSource.PortType == PortType.TcpClient
				|| _port.DataSource.PortType == PortType.TcpServer);
			_watchdogTimeoutInSeconds = watchdogTimeoutInSeconds;
			Log = context.CreateLogger("ReceiveWatchdog");
			// The timer interval comes straight from the constructor argument.
			_timer = WatchdogTimer.UsingIntervalSec(_watchdogTimeoutInSeconds);
			_timer.WatchdogTimeout += OnTimeoutFired;
			AttachHandlers();			
		}

		private void OnTimeoutFired(WatchdogTimer sender)
		{			
			// The event is raised before the port is stopped, so handlers still see the port in
			// its running state.
			Log.Warn(new []{"Watchdog timeout, closing port"});
			WatchdogTimeout(this, new TimeoutEventArgs(_ctx, _port));
			_port.Stop();
		}

		private void AttachHandlers()
		{
			_port.ItemProduced += _port_ItemProduced;
		}

		private void DetachHandlers()
		{
			_port.ItemProduced -= _port_ItemProduced;
		}
		
		/// <summary>
		/// Every received chunk of bytes counts as activity, whatever it contains.
		/// </summary>
		private void _port_ItemProduced(object sender, ProducedItemEventArgs<byte[]> e)
		{
			ResetWatchdog();
		}

		public void Start()
		{
			// Resetting before starting makes the first timeout period run from this call.
			ResetWatchdog();
			_timer.Start();
		}

		private void ResetWatchdog()
		{
			_timer.Reset();
		}

		#region Implementation of IWorker

		/// <summary>
		/// No empty delegate is attached to this event, so OnException checks for null before
		/// invoking it.
		/// </summary>
		public event ExceptionHandler Exception;
		protected virtual void OnException(Exception ex)
		{
			var handler = Exception;
			if (handler != null) handler(this, ex);
		}
		#endregion

		#region Implementation of IStoppable

		public void Stop()
		{
			// Handlers are detached first, so data arriving late cannot reset a timer that is
			// being disposed.
			DetachHandlers();
			try
			{
				_timer.Dispose();
			}
			catch (Exception ex)
			{
				// A failure while disposing is logged and not rethrown, so Stop always returns
				// normally.
				Log.Error(ex);
			}
		}

		#endregion
	}
}
