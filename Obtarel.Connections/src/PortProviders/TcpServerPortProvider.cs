/*
 * Turns each client socket reported by the client listener into a TcpServer port, tracks it in a
 * synchronised list until it closes, and announces it through NewPortAvailable. Start subscribes
 * to the listener and then opens it. Stop unsubscribes, forgets the tracked ports without closing
 * them and closes the listener. IsActive comes from the listener's LinkActive, not from the ports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using log4net;
using Obtarel.Diagnostics;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.TcpServer;
using Obtarel.Collections;

namespace Obtarel.Connections.PortProviders
{
	public class TcpServerPortProvider : IPortProvider
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(TcpServerPortProvider));

		private readonly IClientListener _connManager;

		#region constructor
		internal TcpServerPortProvider(IClientListener connManager)
		{
			  connManager.ThrowIfNull("connManager");
			_connManager = connManager;
		}
		#endregion

		#region IPortProvider implementation

		private readonly SyncList<INotifyPort> _portsList = new SyncList<INotifyPort>();

		private void AttachHandlers(IClientListener mgr)
		{
			mgr.NewClientConnected += connectionManager_NewClientConnected;
		}

		private void DetachHandlers(IClientListener mgr)
		{
			mgr.NewClientConnected -= connectionManager_NewClientConnected;
		}

		private void connectionManager_NewClientConnected(object sender, TcpSocketEventArgs e)
		{
			// A socket that is no longer connected produces no port and no event.
			if (!e.Socket.Connected)
			{
				Log.Warn("Socket is not connected, cannot create new Port instance");
				return;
			}
			var newPort = new global::Obtarel.Connections.Ports.TcpServer.Port(e.Socket);
			// The close handler is attached before the port is listed and announced, so a port
			// that closes while listeners handle it is still removed.
			newPort.PortClosed += p_PortClosed;
			_portsList.Add(newPort);
			OnNewPortAvailable(newPort);
		}

		private void p_PortClosed(IPort sender, EventArgs args)
		{
			var port = sender as INotifyPort;
			// Unsubscribing lets the closed port be released by the list.
			port.PortClosed -= p_PortClosed;
			_portsList.Remove(port);
		}

		public IList<INotifyPort> GetAllAvailablePorts()
		{
			// Returns a copy, so callers may iterate it while ports are being added or removed.
			return _portsList.ToList();
		}

		public void Start()
		{
			if (_disposed) throw new ObjectDisposedException("TcpPortProvider");
			StartUPnP(_connManager.PortNumber);
			// Subscribing before Open means clients reported as soon as the listener opens already
			// reach the handler.
			AttachHandlers(_connManager);
			_connManager.Open();
		}

		public void Stop()
		{
			// Detaching first stops clients that connect during shutdown from being added to the
			// list after it is cleared.
			DetachHandlers(_connManager);
			_portsList.Clear();
			_connManager.Close();
			StopUPnP(_connManager.PortNumber);
		}

		
		private static readonly object _natLock = new object();

		private void StartUPnP(Int32 portNumber)
		{
			
		}

		private void StopUPnP(Int32 portNumber)
		{
			
		}

		public bool IsActive
		{
			get { return _connManager.LinkActive; }
		}
		#endregion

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
			var handler = NewPortAvailable;
			if (handler != null)
			{
				handler(this, port);
			}
			else
			{
				// With no listener the new port is still tracked in the list until it closes.
				Log.Error("New port available, but no one is listening to TcpPortProvider.OnNewPortAvailable!");
			}
		}

		#region IDisposable implementation

		private bool _disposed;
		public event EventHandler Disposed = delegate
		{
		};

		private readonly object _disposeLock = new object();

		public void Dispose()
		{
			Dispose(true);
            GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (_disposed || !disposing) return;
			lock (_disposeLock)
			{
				// Checked again inside the lock so that only one concurrent caller runs Stop.
				if (_disposed) return;
				try
				{
					Stop();
				}
				catch
				{
				}

				_disposed = true;
			}
			// Raised outside the lock and only once, by the call that set _disposed.
			Disposed(this, EventArgs.Empty);
		}
		#endregion
	}
}
