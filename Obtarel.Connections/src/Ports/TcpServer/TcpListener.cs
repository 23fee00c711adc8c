/*
 * Keeps one shared listener per TCP port. GetInstance returns the listener registered for a port
 * and creates it on first request; the registry entry is removed when that listener raises
 * Disposed. Open binds a socket on all IPv4 addresses and starts an asynchronous accept loop. Each
 * accepted connection is wrapped in a SocketInfo and reported through NewClientConnected on a
 * thread-pool thread, and then the accept is re-armed. State moves between Idle, Listening and
 * ReceiveError and raises PropertyChanged for both State and LinkActive. Close and Dispose tear
 * the socket down, and the accept loop stops once _serverSocket is null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports.TcpServer
{
	/// <summary>
	/// Implementation of IClientListener that uses TCP sockets to communicate
	/// with clients. Note that the TcpListener doesn't implement IListener;
	/// it is instead part of the TcpServer class, which does implement IListener.
	/// </summary>
	public class TcpListener : IClientListener, IDisposable, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Guards _managers; both GetInstance and the Disposed handler take it, so creating and
		/// removing a port's entry never interleave.
		/// </summary>
		static readonly object _managersLock = new object();
		/// <summary>
		/// Maps a port number to its single listener.
		/// </summary>
		static Dictionary<int, TcpListener> _managers = new Dictionary<int, TcpListener>();
		// This lock is only used to synchronize access to certain properties of this class;
		// it is not used to guard socket access, because we want BeginXxx and EndXxx calls etc
		// to be thread-safe.
		readonly object _lock = new object();
		private static readonly ILog Log = LogManager.GetLogger(typeof(TcpListener));

		public static IClientListener GetInstance(int port)
		{
			lock (_managersLock)
			{
				// The factory creates and attaches a new listener but does not open it, so callers
				// still have to call Open.
				return _managers.GetOrCreate(port, () => CreateAndAttach(port));
			}
		}

		static TcpListener CreateAndAttach(int port)
		{
			var manager = new TcpListener(port);
			// Subscribing to Disposed is what later removes the entry; without it a disposed
			// listener would still be handed out for its port.
			Attach(manager);
			return manager;
		}

		static void Attach(TcpListener listener)
		{
			listener.Disposed += listener_Disposed;
		}

		static void Detach(TcpListener listener)
		{
			listener.Disposed -= listener_Disposed;
		}

		private static void listener_Disposed(object sender, EventArgs e)
		{
			lock (_managersLock)
			{
				var manager = sender as TcpListener;
				// Runs under the registry lock, so a concurrent GetInstance for this port gets
				// either the old listener before removal or a new one after.
				foreach (var pair in _managers)
				{
					if (pair.Value == manager)
					{
						_managers.Remove(pair.Key);
						break;
					}
				}
				Detach(manager);
			}
		}

		#region Properties

		ListenerState _state;
		public virtual ListenerState State
		{
			get { return _state; }
			private set
			{
				// Only real changes raise events; LinkActive is derived from State, so its
				// notification is raised too.
				if (_state != value)
				{
					_state = value;
					OnPropertyChanged("State");
					OnPropertyChanged("LinkActive");
				}
			}
		}

		/// <summary>
		/// Used only by ToString, to tell instances apart in logs.
		/// </summary>
		private string id = "TcpCnManager[" + Guid.NewGuid().ToString().Substring(0, 4) + "]";
		


		private TcpListener(int port)
		{
			_port = port;
		}

		int _port;
		public virtual int PortNumber
		{
			get { return _port; }
			set 
			{ 
				if (_port != value)
				{
					_port = value;
					OnPropertyChanged("PortNumber");

					// Changing the port while listening rebinds at once, because CreateSocket
					// closes the old socket first; when idle, the new port is only used on the
					// next Open.
					if (LinkActive)
						CreateSocket();
				}
			}
		}

		private SocketInfo _serverSocket;
		public SocketInfo ServerSocket
		{
			get { return _serverSocket; }
		}

		public virtual bool LinkActive
		{
			get
			{
				lock (_lock)
				{
					return State == ListenerState.Listening;
				}
			}
		}

		public virtual void Open()
		{
			CreateSocket();
		}

		public virtual void Close()
		{
			lock (_lock)
			{
				Log.Info("Closing");

				// Setting _serverSocket to null under _lock is what makes a pending
				// OnClientConnect return early instead of re-arming the accept.
				if (_serverSocket != null)
				{
					CloseSocket(_serverSocket);
					_serverSocket = null;
				}

				State = ListenerState.Idle;
			}
		}

		#endregion

		#region Sockets

		private void CreateSocket()
		{
			lock (_lock)
			{
				// Opening an already open listener replaces its socket; the old one is closed
				// first so the port is free to bind again.
				if (_serverSocket != null)
				{
					CloseSocket(_serverSocket);
					_serverSocket = null;
				}

				_serverSocket = new SocketInfo
					(
						 AddressFamily.InterNetwork,
						 SocketType.Stream,
						 ProtocolType.Tcp,
						 _port
					);

				var ep = new IPEndPoint(IPAddress.Any, _port);
				// Bind throws if the port is already in use; the exception leaves Open with State
				// unchanged.
				_serverSocket.Socket.Bind(ep);

				StartListening(_serverSocket);
			}
		}

		private void StartListening(SocketInfo socketInfo)
		{
			lock (_lock)
			{
				Log4NetExt.Info(Log, "Opening port: ", socketInfo.Port.ToString());
				// The backlog of 4 limits how many pending connections wait in the queue until
				// they are accepted.
				socketInfo.Socket.Listen(4);
				State = ListenerState.Listening;
				// The SocketInfo passed as state lets OnClientConnect tell which socket a
				// completion belongs to.
				socketInfo.Socket.BeginAccept(OnClientConnect, socketInfo);
			}
		}

		private void OnClientConnect(IAsyncResult asyn)
		{
			Log.Debug("New client is requesting connection");
			Log.Debug("Before lock");
			lock (_lock)
			{
				try
				{
					// Closing the listening socket completes the pending accept, so this callback
					// also runs after Close; in that case it stops here.
					if (_serverSocket == null)
					{
						Log.Info("Tcp server was closed");
						return;
					}

					SocketInfo sktInfo = asyn.AsyncState as SocketInfo;
					if (sktInfo == null)
					{
						Log.Error("asyn.AsyncState == null, exiting");
						return;
					}

					Log4NetExt.Debug(Log, "OnClientConnect, ", "srvSocket.ID=", sktInfo.ID);

					// It is zombie call
					if (_serverSocket.ID != sktInfo.ID)
					{
						// The completion came from a socket that CreateSocket has since replaced,
						// so it is only closed and nothing is reported.
						Log.Error("asyn.AsyncState != _serverSocket, closing srvSocket!");
						if (sktInfo.Connected)
						{
							Log.Error("it was connected and had to be closed");
							sktInfo.Socket.EndAccept(asyn);
							CloseSocket(sktInfo);
						}
					}
					else
					{
						Log.Debug("Accepting incoming socket");

						// EndAccept returns the connected client socket, which is wrapped together
						// with the listening port number.
						SocketInfo workerSocket = new SocketInfo
							(
								_serverSocket.Socket.EndAccept(asyn),
								_port
							);

						// The event is raised on a pool thread, so handlers don't run under _lock
						// and can't delay the next BeginAccept.
						ThreadPool.QueueUserWorkItem(s =>
						{
							try
							{
								OnNewClientConnected(workerSocket);
							}
							catch (Exception ex)
							{
								Log.Error("Error while handling OnNewClientConnected", ex);
							}
						});
					}

				}
				catch (Exception ex)
				{
					// For some reason EndAccept can also throw (TcpClient client to that socket didnt receive reply and timeout is)
					Log.Error("Error in OnClientConnect (I will try to accept new clients anyway)", ex);
				}
				
				// we have to wait right after accept, because EndAccept process can be very long (for example if client doesnt reply)
				try
				{
					var guid = Guid.NewGuid().ToString().Substring(1, 5);
					Log4NetExt.Debug(Log, "now calling BeginAccept again, id=", guid);
					// The accept is re-armed even when accepting this client failed, so one bad
					// client does not end the loop.
					_serverSocket.Socket.BeginAccept(OnClientConnect, _serverSocket);
					Log4NetExt.Debug(Log, "after BeginAccept, id=", guid);
				}
				catch (Exception ex)
				{
					// If BeginAccept itself fails the loop ends; State becomes ReceiveError and
					// only a new Open starts accepting again.
					State = ListenerState.ReceiveError;
					Log.Error("Error in OnClientConnect", ex);
					Log.Error("NOTE!!! New clients will not be accepted until TcpListener is restarted!");
					_serverSocket.Close();
				}
			}
			Log.Debug("OnClientConnect end");
		}

		/// <summary>
		/// Closes the socket.
		/// <param name="sktInfo">The SocketInfo containing the Socket to close</param>
		/// </summary>
		private static void CloseSocket(SocketInfo sktInfo)
		{
			// Accepts null so callers can pass a field without checking it first.
			if (sktInfo == null)
				return;

			Log4NetExt.Info(Log, "Closing port ", sktInfo.Port.ToString());

			if (sktInfo.Socket == null)
			{
				Log.Info("socketInfo.Socket was null");
				return;
			}

			sktInfo.Close();
			Log.Info("Done");
		}
		#endregion

		#region Notification

		[System.Diagnostics.DebuggerStepThrough]
		protected virtual void OnPropertyChanged(string propertyName)
		{
			Log4NetExt.PropertyChanged(Log, this, propertyName);

			if (PropertyChanged != null)
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			Log4NetExt.PropertyChanged(Log, this, e.PropertyName);

			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

		/// <summary>Raised when <see cref="PropertyChanged"/>.</summary>
  [System.ComponentModel.Description("Raised when PropertyChanged.")]
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


		protected virtual void OnNewClientConnected(ISocketInfo sckInfo)
		{
			// Handler exceptions are logged and swallowed here, so a failing subscriber does not
			// surface on the pool thread.
			try
			{
				Log4NetExt.Info(Log, "New client connected: ", sckInfo.ToString());

				NewClientConnected?.Invoke(this, new TcpSocketEventArgs(sckInfo));
			}
			catch (Exception ex)
			{
				Log.Error("Error while handling NewClientConnected", ex);
			}

		}

		protected virtual void OnNewClientConnected(TcpSocketEventArgs e)
		{
			Log4NetExt.Info(Log, "New client connected: ", e.Socket.ToString());
			NewClientConnected?.Invoke(this, e);
		}

		/// <summary>Raised when <see cref="NewClientConnected"/>.</summary>
  [System.ComponentModel.Description("Raised when NewClientConnected.")]
		public event EventHandler<TcpSocketEventArgs> NewClientConnected;


		#endregion

		#region IDisposable

		~TcpListener()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		bool _disposed;
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// Closing here and then raising Disposed removes this listener from the per-port
				// registry, so a later GetInstance creates a new one.
				Close(); // don't think anything needs to be disposed here
				_disposed = true;
				OnDisposed();
			}
		}

		#endregion

		#region Notifying dispose

		protected virtual void OnDisposed()
		{
			Disposed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Raised when <see cref="Disposed"/>.</summary>
		public event EventHandler Disposed;

		#endregion

		#region ToString
		public override string ToString()
		{
			return id;
		}
		#endregion;
	}
}
