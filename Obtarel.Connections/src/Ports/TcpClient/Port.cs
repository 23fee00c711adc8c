/*
 * Maintains an outgoing TCP connection to the configured address and port. Open connects with a
 * bounded wait and then starts a receive loop: each completed BeginReceive appends bytes to a
 * shared queue and raises NewDataReceived with everything queued, or ReadData drains the queue
 * instead. A SocketStatusPoller reports dead sockets and is reset whenever data arrives. Close is
 * idempotent through the volatile _closed flag; it tears down the socket and poller, clears the
 * queue and raises PortClosed, and it is reached from the poller, receive errors, failed writes
 * and Dispose. The TimedLock _lock serialises Open, Close and WriteData.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using Obtarel.Threading;
using Obtarel.Log4Net;
using Obtarel.Extensions;
using Obtarel.Connections.Ports.TcpServer;
using Obtarel.Collections;


namespace Obtarel.Connections.Ports.TcpClient
{
	public class Port : INotifyPort
	{
		private readonly GuidLog Log = GuidLog.Create<Port>();
		private readonly TimedLock _lock = new TimedLock("TcpClient.Port");
		private readonly BinaryQueue _queue = new BinaryQueue(16384); // initial backing array size
		private SocketInfo _socket;
		private readonly Configuration _config;
		private SocketStatusPoller _statusPoller;
		/// <summary>
		/// Volatile so that Close, WriteData and the receive callback can test it without the lock;
		/// while it is true the receive loop does not re-arm.
		/// </summary>
		private volatile bool _closed;
		string _endpointInfo;


		public IPortConfiguration Config
		{
			get { return _config; }
		}
		IPortConfiguration IPort.Config
		{
			get { return _config; }
		}


		public Port(Configuration config)
		{
			_config = config;
			Log.Info("TcpClient port initialized");
		}

		#region Status

		public PortType PortType
		{
			get { return Ports.PortType.TcpClient; }
		}
		#endregion

		#region Communication

		public void Open()
		{
			using (_lock.Acquire(Log, "Open"))
			{
				if (_socket != null) // maybe the port was closed somewhere else in the code
				{
					// Reopening closes the previous connection first, which raises PortClosed for
					// it; a failure there is only logged, so the new connect still runs.
					try
					{
						Close();
					}
					catch (Exception ex)
					{
						Log.Warn(ex);
					}
				}

				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.SendTimeout = 30000; // default is 0 (infinite)
				IPAddress ipAddress = IPAddress.Parse(_config.IpAddress);
				int port = _config.IpPort;

				Log.Info("Trying to connect to {0}:{1}...".FormatWith(ipAddress, port));

				var result = socket.BeginConnect(ipAddress, port, null, null);
				// Waits at most OpenTimeoutMs for the connect; when that runs out, the pending
				// socket is closed and Open throws without replacing _socket.
				if (!result.AsyncWaitHandle.WaitOne(_config.OpenTimeoutMs, true))
				{
					Log.Info("Unable to connect to {0}:{1} for {2} ms".FormatWith(ipAddress, port, _config.OpenTimeoutMs));
					Log.Info("Closing {0}:{1}".FormatWith(ipAddress, port));
					// Close() cannot be safely called here because we don't have
					// a socket yet (so it would only abort any pending receive/send operations).
					// This kind of timeout can only happen in Connect though (?),
					// not in Send/Receive (they either time out during write or immediately).
					try
					{
						socket.Close();
					}
					catch (Exception ex)
					{
						Log.Error("Unable to close socket after open timeout", ex);
					}
					// Thrown as a SocketException, so a timeout reaches callers as the same
					// exception type as a failed EndConnect.
					throw new SocketException(10060);
				}
				else
				{
					try
					{
						// Also for blocking sockets in async mode, EndConnect can throw
						// immediately (I mean, not after tcp timeout) if there is network problem
						// issues (host not found etc). That's why it's wrapped in a try-catch.
						// I had SocketException: 'The requested name is valid, but no data was found'
						socket.EndConnect(result);
					}
					catch (Exception ex)
					{
						Log.Info("Unable to connect", ex);
						socket.Close();
						throw;
					}
				}

				if (!socket.Connected)
				{
					// Returns without throwing, so callers must check IsOpen to learn that the
					// connection did not hold.
					Log.Warn("Socket was disconnected immediatelly");
					Close();
					return;
				}

				// Reset only after a successful connect and before the first receive, because
				// OnPacketReceived returns at once while it is true.
				_closed = false;
				_socket = new SocketInfo(socket, port);
				// The poller is attached before the first BeginReceive and started only after it
				// is pending.
				_statusPoller = new SocketStatusPoller(_socket);
				AttachPollHandlers();

				// workerSocket contains info about Socket and local buffer for storing received bytes:
				WaitForData(_socket);

				_statusPoller.Start();
			}
		}

		private void AttachPollHandlers()
		{
			if (_statusPoller != null)
				_statusPoller.SocketClosed += _statusPoller_SocketClosed;
		}

		private void DetachPollHandlers()
		{
			if (_statusPoller != null)
				_statusPoller.SocketClosed -= _statusPoller_SocketClosed;
		}

		private void _statusPoller_SocketClosed(object sender, EventArgs<ISocketInfo> e)
		{
			Log.Info("Socket is closed or invalid (detected in status poller)");
			Close();
		}

		public void Close()
		{
			// Avoid locking because of deadlocks caused by socket.Close() blocking forever in some cases.
			if (_closed)
				return;

			using (_lock.Acquire(Log, "Close"))
			{
				// Checked again under the lock so that of two concurrent callers only one closes
				// the socket and raises PortClosed.
				if (_closed)
					return;
				_closed = true;

				try
				{
					if (_socket != null)
						_socket.Close();
				}
				catch (Exception ex)
				{
					Log.Warn(ex);
				}

				DetachPollHandlers();
				if (_statusPoller != null)
					_statusPoller.Dispose();

				// Bytes received but not yet read are dropped.
				_queue.Clear();
			} // </lock>

			// Raised after the lock is released, so handlers don't run while _lock is held.
			OnPortClosed(EventArgs.Empty);
		}

		public bool IsOpen
		{
			get
			{
				// Copied first so that an Open replacing _socket cannot change it between the
				// checks.
				var socket = _socket;
				if (_closed)
					return false;
				if (socket == null)
					return false;
				try
				{
					return socket.Connected;
				}
				catch (Exception ex)
				{
					Log.Error(ex);
					return false;
				}
			}
		}

		public void ClearBuffers()
		{
			// nothing to do here
		}

		public byte[] ReadData()
		{
			// Removes and returns every queued byte; when NewDataReceived has a subscriber, the
			// event has usually drained the queue already.
			return _queue.DequeueAll();
		}

		public void WriteData(byte[] data)
		{
			// Writing to a closed port is logged and ignored rather than thrown.
			if (_closed)
			{
				Log.Error("Tried to write to port, but port is already closed");
				return;
			}
			try
			{
				using (_lock.Acquire(Log, "WriteData"))
				{
					if (!_closed)
					{
						// Send blocks for at most the 30 s SendTimeout set in Open; a timeout or
						// socket error lands in the catch below.
						_socket.Socket.Send(data);
						return;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warn(ex);
			}

			// Reached after a failed send or when the port closed between the two checks; either
			// way Close runs, and it raises PortClosed at most once.
			Close();
			return;
		}

		private void WaitForData(ISocketInfo soc)
		{
			try
			{
				// Re-armed only while connected; a failure to begin is logged and the loop simply
				// ends.
				if (soc.Socket != null && soc.Socket.Connected)
					soc.Socket.BeginReceive(
						soc.Buffer,
						0, soc.Buffer.Length,
						SocketFlags.None,
						new AsyncCallback(OnPacketReceived),
						soc);
			}
			catch (Exception ex)
			{
				Log.Warn(ex);
			}
		}

		private void OnPacketReceived(IAsyncResult asyn)
		{
			try
			{
				var soc = asyn.AsyncState as ISocketInfo;
				// A completion that arrives after Close, which closes the socket under a pending
				// receive, is dropped here.
				if (_closed)
					return;

				if (!soc.Socket.Connected)
				{
					Log.Info("Socket {0} is not connected anymore".FormatWith(soc));
					Close();
					return;
				}

				int received = 0;
				// Lock to make sure both BeginReceive and EndReceive on the same object (as per the requirement of IAsyncResult)
				using (soc.SyncLock.Acquire(Log, "TcpClient.Port.OnPacketReceived"))
				{
					received = soc.Socket.EndReceive(asyn);
					if (received > 0)
					{
						// Arriving data resets the poller so an active connection is not reported
						// as dead.
						_statusPoller.Reset();
						_queue.Enqueue(soc.Buffer, 0, received);
					}
				}

				if (received > 0)
				{
					Log.Debug(received, " bytes received, queue length is now ", _queue.Length);
					try
					{
						// Handler exceptions are caught here so they don't close the port through
						// the outer catch.
						OnNewDataReceived();
					}
					catch (Exception ex)
					{
						Log.Error("Error in NewDataRecieved event handler", ex);
					}
				}
				else // Disconnected
				{
					// A zero-byte read means the peer closed the connection, so the port is closed
					// even while the socket is still reported as connected.
					Log.Info("Received empty packet on {0}, it is not connected anymore".FormatWith(soc));
					Close();
					return;
				}
				
				_statusPoller.Reset();
				WaitForData(soc);
			}
			catch (SocketException se)
			{
				// Any failure in the callback ends the loop by closing the port, which raises
				// PortClosed.
				Log.Warn("Socket error while receiving packet", se);
				Close();
			}
			catch (Exception ex)
			{
				Log.Error("Unhandled exception in Port.OnPacketReceived", ex);
				Close();
			}
		}



		#region NewDataReceived

		private event EventHandler<DataEventArgs> _newDataReceived;
		[Description("Raised when NewDataReceived.")]
		public event EventHandler<DataEventArgs> NewDataReceived
		{
			add
			{
				var handler = this._newDataReceived;
				if (handler != null)
					Log.Error(ToString(), " registered to NewDataReceived twice");
				// A second, different handler is accepted but logged; the same delegate is
				// refused, so no handler gets a chunk twice.
				if (handler != null && handler.GetInvocationList().Contains(value))
				{
					Log.Error("Port.NewDataReceived SAME event handler attached twice! ", new System.Diagnostics.StackTrace().ToString());
					return;
				}
				this._newDataReceived += value;
			}
			remove
			{
				this._newDataReceived -= value;
			}
		}

		protected virtual void OnNewDataReceived()
		{
			var handler = this._newDataReceived;
			// DequeueAll empties the queue, so all handlers get the same array and a later
			// ReadData returns only newer bytes.
			if (handler != null)
				handler(this, new DataEventArgs(_queue.DequeueAll()));
		}
		#endregion

		#region PortClosed

		[Description("Raised when PortClosed.")]
		public event PortClosedEventHandler PortClosed;

		[System.Diagnostics.DebuggerStepThrough]
		protected virtual void OnPortClosed(EventArgs e)
		{
			var handler = PortClosed;
			if (handler != null)
				handler(this, e);
		}
		#endregion


		#endregion Communication

		#region IDisposable

		~Port()
		{
			Dispose(false);
		}


		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only an explicit Dispose closes the port; the finalizer call does nothing.
			if (disposing)
			{
				Close();
			}
		}
		#endregion

		#region ToString

		public override string ToString()
		{
			// Cached in _endpointInfo; while the socket has no local endpoint it stays null and is
			// tried again on the next call.
			if (_endpointInfo == null)
			{
				try
				{
					var socket = _socket?.Socket;
					var endpoint = socket?.LocalEndPoint;
					if (endpoint != null)
						_endpointInfo = " (local:" + endpoint + ")";
				}
				catch (Exception ex)
				{
					// do not retry again and again
					_endpointInfo = ex.Message;
				}
			}
			return "TCP {0}:{1}".FormatWith(_config.IpAddress, _config.IpPort) + _endpointInfo;
		}
		#endregion
	}
}
