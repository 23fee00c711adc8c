using System;
using System.Net.Sockets;
using log4net;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Connections.Ports.TcpServer
{
    /// <summary>
    /// Object to hold the Socket and a buffer for the data.
    /// </summary>
    public class SocketInfo : ISocketInfo
    {
        /// <summary> Buffer size to assign to new sockets (may be changed by socket reuse) </summary>
        public static readonly int DefaultBufferSize = 8192; // 8K

        private volatile bool _closed;
        private volatile bool _closing;

        private static readonly ILog Log = LogManager.GetLogger(typeof (SocketInfo));

	    /// <summary> Buffer holder </summary>
	    private readonly byte[] _buffer;

	    /// <summary> Related port </summary>
        private readonly int _port;

	    /// <summary> Connected socket </summary>
        private readonly Socket _socket;

	    /// <summary> Lock for closing or opening </summary>
	    private readonly TimedLock _lock = new TimedLock("SocketInfo");
        
        /// <summary> Socket identification, random for each instance </summary>
        private readonly string _id = (Guid.NewGuid().ToString()).Substring(0, 8);

	    private readonly DateTime _timeCreated = TimeProvider.UtcNow;
	    private string _name;

	    /// <summary> Get the sync lock for this socket </summary>
	    public TimedLock SyncLock { get { return _lock; } }

	    /// <summary>
        /// Initializes a new instance of the SocketInfo class to hold the Socket and data buffer
        /// </summary>
        public SocketInfo(Socket socket, int port)
        {
            socket.ThrowIfNull("socket");

            // no lingering on close
            socket.LingerState.Enabled = false;
            // DontLinger plus Close(0) below make closing drop unsent data at once instead of
            // blocking.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
            socket.ReceiveBufferSize = 32*1024; // 32K
            socket.SendBufferSize = 32*1024; // 32K
            
            _socket = socket;
			_port = port;
            _buffer = new byte[DefaultBufferSize];

        }
        public byte[] Buffer
        {
            get { return _buffer; }
        }

        /// <summary>
        /// Initializes a new instance of the SocketInfor class to hold the Socket and data buffer
        /// </summary>
        public SocketInfo(AddressFamily family, SocketType socketType, ProtocolType protocolType, int port)
            : this(new Socket(family, socketType, protocolType), port)
        {
        }

        /// <summary> An identifier for this socket. Due to socket reuse, it can be useful to distinguish them </summary>
        public string ID { get { return _id; } }

	    /// <summary> Port this socket is using </summary>
		public int Port { get { return _port; } }

	    /// <summary>
	    /// Get the connected socket object
	    /// </summary>
	    public Socket Socket { get { return _socket; } }


        /// <summary> Close this socket </summary>
        public void Close()
        {
            // Fast path without the lock; the flag is checked again under the lock because another
            // thread may be closing.
            if (_closed) {
                Log.Debug("Close request, but already closed: ", this.ToString());
                return;
            }
            
            var lck = _lock.Acquire(); // locking may cause issues with multiple threads waiting on data
            try {
                if (_closed || _closing) {
                    Log.Debug("Close request, but already closed: ", this.ToString());
                    return;
                }
                try {
                    // Set while closing so a re-entrant or racing call returns early instead of
                    // shutting down twice.
                    _closing = true;
                    Log.Info("Closing ", this.ToString());

                    try {
                        // Shutdown on a socket that is not connected throws, so it is skipped;
                        // failures are logged and closing goes on.
                        if (_socket.Connected) _socket.Shutdown(SocketShutdown.Both);
                    } catch (Exception ex) {
                        Log.Warn("Error during shutdown", ex);
                    }

                    try { _socket.Close(0); }
                    catch (Exception ex) {
                        Log.Warn("Error while closing", ex);
                    }
                }
                finally {
                    // Marked closed even when Shutdown or Close failed, so later calls never retry
                    // a broken socket.
                    _closed = true;
                    _closing = false;
                }
            }
            finally {
                lck.Dispose();
            }
        }

        /// <summary> Check if this socket is usable </summary>
        private bool IsSocketHealthyInternal(Func<Socket, bool> shouldClose, string message) {
            var lck = _lock.Acquire();
            try {
                var s = _socket;
                if (_closed || !s.Connected) {
                    Log.Info("Socket.Connected was false");
                    return false;
                }
                // Close is called while this lock is held; it takes the same lock again, so the
                // TimedLock must allow re-entry.
                if (shouldClose(s)) {
                    Log.Warn("Socket failed: '", message, "'");
                    Close();
                    return false;
                }
                return true;
            }
            catch (SocketException ex) {
                Log.Error("Socket exception code {0} ({1}) While checking if socket connected".FormatWith(ex.ErrorCode, ex.SocketErrorCode.ToString()), ex);
                return false;
            }
            catch (Exception ex) {
                Log.Error("While checking if socket connected", ex);
                return false;
            } finally {
                lck.Dispose();
            }
        }

        /// <summary> Check if this socket is usable for receiving data from a client </summary>
        public bool CanRead { get {
            // Readable with zero bytes available is how a peer's graceful close shows up, so that
            // state counts as dead and closes the socket.
            return IsSocketHealthyInternal(s => s.Poll(0, SelectMode.SelectRead) && s.Available == 0,
                "SelectRead poll is true with s.Available==0");
        }}

        /// <summary> Check if this socket is usable for sending data out to a client </summary>
        public bool CanWrite {
            get {
                // A zero-timeout write poll that is false means the send buffer is full or the
                // socket is broken; this also closes the socket.
                return !_closed && IsSocketHealthyInternal(s => !s.Poll(0, SelectMode.SelectWrite), "SelectWrite poll is false");
            }
        }

        /// <summary> Check both RW health of the socket </summary>
        internal bool IsSocketHealthy
        {
            get
            {
                // Each check takes the lock separately, so the state can change between them;
                // CanRead or CanWrite may close the socket on the way.
                return !_closed && CanWrite && CanRead &&
                    IsSocketHealthyInternal(s => s.Poll(0, SelectMode.SelectError), "SelectError is true");
            }
        }
        /// <summary> Check if this socket is usable </summary>
        public bool Connected {
            get {
                Log.Debug("Reading Connected status - before lock");
                var lck = _lock.Acquire();
                try {
                    Log.Debug("Reading Connected status - lock acquired");
                    try {
                        if (_closed) return false;
                        // CanRead takes the lock again while it is held here, and may close the
                        // socket as a side effect.
                        return CanRead;
                    }
                    catch (Exception ex) {
                        Log.Error("While checking if socket connected", ex);
                        return false;
                    }
                }
                finally {
                    lck.Dispose();
                }
            }
        }
        

        #region << Equality Checks >>
        /// <summary>
        /// Cast the worker socket to a real socket
        /// </summary>
        public static explicit operator Socket(SocketInfo sInfo)
        {
            return sInfo.Socket;
        }
	    #endregion

        /// <summary> Description of the socket, for debugging </summary>
        public string Name {
            get {
                // Built once and cached; a name made before connecting keeps lacking the
                // endpoints. Not synchronised, so two threads may both build it.
                if (_name == null) {
                    _name = "";
                    try {
                        // RemoteEndPoint can throw once the socket is torn down; a failure leaves
                        // the endpoint part out and the name still gets built.
                        if (Socket.Connected) _name = Socket.RemoteEndPoint.ToStringSafe();
                    } catch {
                        Log.Error("Unable to create socket name");
                    }
                    try {
                        if (Socket.Connected) _name += " (local: " + Socket.LocalEndPoint.ToStringSafe() + ")";
                    } catch {
                        Log.Error("Unable to create socket name");
                    }
                    _name += " [" + ID + "]";
                    // Uses the time this object was created, not the time of connection.
                    _name += (" created on {0:yyyy-MM-dd HH:mm:ss} UTC".FormatWith(TimeConnected));
                }
                return _name;
            }
        }

        /// <summary> Time this socket info object was created (NOT when the socket connected) </summary>
        public DateTime TimeConnected { get { return _timeCreated; } }

        /// <summary> Socket description </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
