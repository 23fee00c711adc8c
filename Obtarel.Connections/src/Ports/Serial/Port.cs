/*
 * Wraps a System.IO.Ports.SerialPort that is created on first use with the configured name, baud
 * rate, parity and stop bits. Incoming data reaches subscribers in one of two ways: from
 * SerialPort.DataReceived, or, when ForceLazyPortNotifier is set, from a poll timer that checks
 * BytesToRead. Either way, ReadData reads everything available and NewDataReceived is raised with
 * it. Every access to the SerialPort goes through _lock. When the underlying SerialPort is
 * disposed, this Port closes, raising PortClosed, and disposes itself.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO.Ports;
using Obtarel.Threading;
using Obtarel.Timers;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports.Serial
{
	public class Port : INotifyPort
	{
		readonly Configuration _config;
		private readonly Timer _pollTimer;

		SerialPort _serial;
		readonly object _lock = new object();
		volatile bool _disposed;
		static readonly bool RunsOnMono = Type.GetType("Mono.Runtime") != null;



		public IConfiguration Config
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
			// The timer exists only in lazy mode; elsewhere _pollTimer is used only behind that
			// flag or with ?.
			if (_config.ForceLazyPortNotifier)
			{
				_pollTimer = new Timer(
					"Serial.Port",
					50,
					ConcurrencyMode.SingleExecution);
			}
		}

		protected SerialPort SerialPort
		{
			get
			{
				// Created lazily, so the first member to touch SerialPort, Close and IsOpen
				// included, builds the port and reads its settings from _config at that moment.
				if (_serial == null)
				{
					_serial = new SerialPort();
					// Mono raises no DataReceived and throws NotImplementedException for the
					// threshold and DiscardNull, so they keep their defaults there.
					if (!RunsOnMono)
					{
						_serial.ReceivedBytesThreshold = 1;
						_serial.DiscardNull = false;
					}
					// ReadData asks only for the bytes already in BytesToRead, so a read never has
					// to wait.
					_serial.ReadTimeout = 0;
					_serial.ReadBufferSize = 8192;
					_serial.WriteBufferSize = 4096;

					_serial.PortName = _config.PortName;
					_serial.BaudRate = _config.BaudRate;
					_serial.Parity = _config.Parity;
					_serial.StopBits = _config.StopBits;

					if (_config.ForceLazyPortNotifier && !RunsOnMono)
						_serial.ReceivedBytesThreshold = 1024;

					// Runs only once, together with creating the SerialPort, so handlers are never
					// attached twice.
					AttachHandlers();
				}
				return _serial;
			}
		}

		private void AttachHandlers()
		{
			if (_config.ForceLazyPortNotifier)
				_pollTimer.Elapsed += PollTimer_Elapsed;
			else
				_serial.DataReceived += SerialPort_DataReceived;
			_serial.Disposed += SerialPort_Disposed;
		}

		private void DetachHandlers()
		{
			if (_config.ForceLazyPortNotifier)
				_pollTimer.Elapsed -= PollTimer_Elapsed;
			else
				_serial.DataReceived -= SerialPort_DataReceived;
			_serial.Disposed -= SerialPort_Disposed;
		}

		public PortType PortType
		{
			get { return Ports.PortType.Serial; }
		}

		public void Open()
		{
			lock (_lock)
			{
				// Disposal is final: Open after Dispose throws instead of building a new
				// SerialPort.
				if (_disposed)
					throw new ObjectDisposedException("Port is already disposed");
				this.SerialPort.Open();
				_pollTimer?.Start();
			}
		}

		public void Close()
		{
			lock (_lock)
			{
				// Close can be repeated and raises PortClosed every time, even when the port was
				// not open.
				if (SerialPort.IsOpen)
					SerialPort.Close();
				_pollTimer?.Stop();
				OnPortClosed(EventArgs.Empty);
			}
		}

		public bool IsOpen
		{
			get 
			{ 
				if (_disposed) 
					return false;
				
				lock (_lock)
				{
					return SerialPort.IsOpen;
				}
			}
		}

		#region Communications

		public byte[] ReadData()
		{
			lock (_lock)
			{
				// Reads exactly what is buffered now; with nothing buffered it returns
				// PortHelper.EmptyBuffer without allocating.
				int len = SerialPort.BytesToRead;
				if (len == 0)
					return PortHelper.EmptyBuffer;

				byte[] buf = new byte[len];
				SerialPort.Read(buf, 0, len);
				return buf;
			}
		}

		public void WriteData(byte[] data)
		{
			lock (_lock)
				SerialPort.Write(data, 0, data.Length);
		}

		public void ClearBuffers()
		{
			lock (_lock)
			{
				SerialPort.DiscardInBuffer();
				SerialPort.DiscardOutBuffer();
			}
		}

		#endregion Communications

		#region Lazy Notifier Handler
		private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			OnNewDataReceived();
		}
		private void PollTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			var handler = this._newDataReceived;
			if (handler == null)
				return;

			lock (_lock)
			{
				// Returns without raising when nothing is waiting, so subscribers see only
				// non-empty chunks in lazy mode; ReadData takes the lock again afterwards.
				if (this.SerialPort.BytesToRead == 0)
					return;
			}

			handler(this, new DataEventArgs(this.ReadData()));
		}
		#endregion


		#region NewDataReceived

		private event EventHandler<DataEventArgs> _newDataReceived;
		[Description("Raised when NewDataReceived.")]
		public event EventHandler<DataEventArgs> NewDataReceived
		{
			add
			{
				var handler = this._newDataReceived;
				// The same delegate is never subscribed twice, so each handler gets each chunk
				// only once.
				if (handler != null && handler.GetInvocationList().Contains(value))
					return;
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
			// If the bytes were already read elsewhere, handlers get an empty array here.
			if (handler != null)
				handler(this, new DataEventArgs(this.ReadData()));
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

		private void SerialPort_Disposed(object sender, EventArgs e)
		{
			// Disposing the SerialPort from outside closes this Port, raising PortClosed, and then
			// disposes it.
			Close();
			Dispose();
		}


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
			if (_disposed)
				return;
			
			// Handlers are detached on both paths so that neither the SerialPort nor the timer
			// keeps calling into this object.
			if (_serial != null)
				DetachHandlers();
			
			if (disposing)
			{
				_serial?.Dispose();
				_pollTimer?.Dispose();
			}

			_disposed = true;
		}
		#endregion

		#region Port settings queries

		public static string[] GetPortNames()
		{
			return SerialPort.GetPortNames();
		}

		public static int[] GetBaudRates()
		{
			// A fixed list offered for selection; the BaudRate that is used comes from _config and
			// is not checked against it.
			return new int[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
		}
		#endregion


		#region ToString
		public override string ToString()
		{
			return "Serial port {0}/{1}bps".FormatWith(_config.PortName, _config.BaudRate);
		}
		#endregion
	}
}
