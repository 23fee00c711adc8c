/*
 * Hands out one fixed port, wrapped in a notifier when the provider is built. Start opens the port
 * and announces it, Stop closes it, IsActive reflects whether it is open, and Dispose stops the
 * provider and disposes the port.
 */
using System;
using System.Collections.Generic;
using Obtarel.Connections.Ports;

namespace Obtarel.Connections.PortProviders
{
	public class ImmediatePortProvider : IPortProvider
	{
		private readonly INotifyPort _port;

		#region constructor
		internal ImmediatePortProvider(IPort port)
		{
			// if this is null, then all bets are off (we don't know which port to provide)
			port.ThrowIfNull("port");
			// Wrapping once means every Start and every GetAllAvailablePorts call hands out the
			// same notifier.
			_port = PortNotifier.CreateNotifierFor(port);
		}
		#endregion

		#region IPortProvider implementation

		public IList<INotifyPort> GetAllAvailablePorts()
		{
			// The port is listed whether or not it is open.
			return new[] { _port };
		}

		public void Start()
		{
			if (_disposed) throw new ObjectDisposedException("ImmediatePortProvider");
			_port.Open();
			// The event has an empty default handler, so raising it never meets null; each Start
			// announces the port again.
			NewPortAvailable(this, _port);
		}

		public void Stop()
		{
			_port.Close();
		}

		public bool IsActive
		{
			get { return _port.IsOpen; }
		}
		#endregion

		/// <summary>
		/// Raised when NewPortAvailable.
		/// </summary>
		public event Action<IPortProvider, INotifyPort> NewPortAvailable = delegate
		{
		};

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
				// A second check under the lock lets only one of two concurrent Dispose calls
				// proceed.
				if (_disposed) return;
				try
				{
					Stop();
				}
				catch
				{
				}
				try
				{
					if (_port != null) _port.Dispose();
				}
				catch
				{
				}

				_disposed = true;
			}
			Disposed(this, EventArgs.Empty);
		}
		#endregion
	}
}
