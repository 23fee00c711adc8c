/*
 * Keeps one TCP connection to a message server alive, passes traffic through a MessageDispatcher,
 * and declares several protobuf message contracts used over that link. The dispatcher talks to a
 * PortProxy whose ParentPort is swapped each time a Port is opened or dropped, so the dispatcher
 * outlives individual connections. A one-second timer drives TryConnect until a port opens. A
 * PortClosed event, Stop or a watchdog timeout clears the port and restarts that timer. Port swaps
 * are serialized by _swapLock, and the _disposing flag makes the reconnect paths back off once
 * Dispose has started.
 */
using System;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.TcpClient;
using Obtarel.Threading;
using Obtarel.Diagnostics;
using Obtarel.Pmu.Remoting.Dispatch;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Timers;

namespace Obtarel.Pmu.Remoting
{
    public class MessageClient : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageClient));
        private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(MessageClient));

        private readonly string _ipaddress = null;
        private readonly int _portNumber = -1;

        /// <summary>
        /// Holds the attached port, or null while disconnected or between attempts. It is volatile
        /// because Stop and the end of TryConnect read it outside the lock.
        /// </summary>
        private volatile INotifyPort _currentPort = null;
        private readonly PortProxy _portProxy;
        private readonly MessageDispatcher _dispatcher;
        private readonly Timer _reconnectTimer;
        private readonly TimedLock _swapLock;
        private readonly WatchdogTimer _watchdogTimer;

        /// <summary>
        /// Set true only in OnConnected. It is set false in port_PortClosed, OnDisconnected and
        /// Dispose, or through the public setter.
        /// </summary>
        private bool _connected = false;
        public bool IsConnected { get => _connected; set => _connected = value; }

        private volatile bool _disposing = false;
        public event Action<MessageClient> Connected;
        public event Action<MessageClient> Disconnected;

        public MessageClient(string ipaddress, int port, bool useRxWatchdog = true)
        {
            this._ipaddress = ipaddress;
            this._portNumber = port;
            this._currentPort = null;

            // The proxy starts with no parent port. TryConnect and RemoveCurrentPort later point
            // ParentPort at the live Port or back to null, while the dispatcher keeps using this
            // same proxy.
            this._portProxy = new PortProxy(_currentPort, PortProxy.ProxyOptions.RxFifoOutput | PortProxy.ProxyOptions.TxFifoInput | PortProxy.ProxyOptions.AutomaticReConnect);

            //Used to wait until connection is ok.
            _reconnectTimer = new Timer("MessageClient-ReconnectTimer", TimeSpan.FromSeconds(1), ConcurrencyMode.SkipOverlapping);
            // TryConnect stops the timer on entry and restarts it only after a failed attempt, so
            // a successful connection leaves the timer off until the port is lost.
            _reconnectTimer.Elapsed += TryConnect;

            //Used to resend requests lost due to message server being offline.
            _dispatcher = new MessageDispatcher(_portProxy);
            _dispatcher.MessageReceived += Dispatcher_MessageReceived;

            //WDTimer
            if (useRxWatchdog)
            {
                // The watchdog fires when no message arrives for 15 s. Dispatcher_MessageReceived
                // and OnConnected reset it, port_PortClosed stops it, and a timeout calls Stop,
                // which drops the port and goes back to polling.
                _watchdogTimer = WatchdogTimer.UsingIntervalSec(15);
                _watchdogTimer.WatchdogTimeout += WatchdogTimer_WatchdogTimeout;
            }

            // Serializes changes of _currentPort and the proxy's ParentPort between the timer,
            // close events, Stop and Dispose.
            _swapLock = new TimedLock($"MessageClient(port{port})");
        }

        private void WatchdogTimer_WatchdogTimeout(WatchdogTimer t)
        {
            Log.Error("Watchdog timeout while parsing interproc messages (" + t.WatchdogTimeMs +"ms)");
            // Stop does not halt the client: it drops the port and restarts reconnect polling, so
            // a silent server is handled like a lost link.
            Stop();
        }

        private void Dispatcher_MessageReceived(MessageDispatcher dispatcher, IInterProcMessage msg)
        {
            //Reset wd when receiving messages from server.
            _watchdogTimer?.Reset();
        }

        private void RestartPollTimer()
        {
            // No new attempts are made once Dispose has begun, since the timer itself is disposed
            // there.
            if (_disposing)
                return;

            if (_reconnectTimer.Enabled)
                return;

            Log.Debug("Restarting poll timer");
            _reconnectTimer.Start();
        }

        public void Start()
        {
            if (_disposing)
                throw new ObjectDisposedException("MessageClient");

            // Calling Start on a client that already has a port detaches and forgets that port,
            // then polls for a fresh connection.
            if (_currentPort != null)
                RemoveCurrentPort();

            RestartPollTimer();
        }

        /// <summary>
        /// The early returns below still run the finally block. Every call, even with no port,
        /// therefore ends by clearing the port and restarting the reconnect timer unless disposing.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_currentPort == null)
                    return;

                using (_swapLock.Acquire(Profile))
                {
                    // Checked again under the lock because a close event or Dispose may have
                    // cleared the port since the first check.
                    if (_currentPort == null)
                        return;

                    Log.Info("Disconnecting from: ", _currentPort.ToStringSafe(), "...");
                    if (_currentPort.IsOpen)
                    {
                        _currentPort.Close();
                    }
                    Log.Info("Disconnected");
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            finally
            {
                RemoveCurrentPort();
                RestartPollTimer();
            }
        }

        /// <summary>
        /// Runs on each reconnect tick. It builds a new Port for the stored address, publishes it
        /// as _currentPort and as the proxy's parent under the lock, subscribes to PortClosed and
        /// then opens it.
        /// </summary>
        private void TryConnect(object sender, ElapsedEventArgs e)
        {
            if (_disposing)
                return;

            bool connected = false;

            Log.Debug("Trying to connect to MessageServer...");
            try
            {
                // Because the timer is stopped first, every failure path must restart it, which
                // the finally block does.
                _reconnectTimer.Stop();
                // Cleared before the new port exists, so the finally check sees null if
                // construction throws.
                _currentPort = null;

                var port = new Port(new Configuration()
                {
                    IpAddress = _ipaddress,
                    IpPort = _portNumber,
                });
                using (_swapLock.Acquire(Profile))
                {
                    _currentPort = port;
                    _portProxy.ParentPort = port;
                    Attach(_currentPort);
                    // Opened once the proxy listens, so what the server sends first is not left unread
                    port.Open();

                    // If Open leaves the port closed, RemoveCurrentPort nulls _currentPort.
                    // connected is still set below, but the finally block tests _currentPort first
                    // and retries instead of raising Connected.
                    if (!_currentPort.IsOpen)
                    {
                        //Open failed for some reason
                        RemoveCurrentPort();
                    }
                    Log.Info("Connected to server: " + _currentPort);
                    connected = true;
                }
            }
            catch
            {
                // Any exception, from Port construction or Open, drops the half-set-up port, and
                // the timer is restarted in finally.
                RemoveCurrentPort();
            }
            finally
            {
                // Connected is raised outside the lock, and only when a port survived. For
                // example, if Open throws, the catch nulls the port, RestartPollTimer runs, and
                // the next attempt comes on the next one-second tick.
                if (_currentPort == null || !connected)
                {
                    RestartPollTimer();
                }
                else
                {
                    OnConnected();
                }
            }
        }

        public MessageDispatcher Dispatcher => _dispatcher;

        private void Attach(INotifyPort port)
        {
            if (port == null)
                return;
            port.PortClosed += new PortClosedEventHandler(port_PortClosed);
        }

        /// <summary>
        /// Removal with a new delegate instance works because delegates for the same method and
        /// target compare equal.
        /// </summary>
        private void Detach(INotifyPort port)
        {
            if (port == null)
                return;
            port.PortClosed -= new PortClosedEventHandler(port_PortClosed);
        }

        /// <summary>
        /// Raised by the port when it closes. Under the lock it marks the client disconnected,
        /// unsubscribes, clears the port, raises Disconnected, stops the watchdog and resumes
        /// polling, so Disconnected handlers run while _swapLock is held.
        /// </summary>
        private void port_PortClosed(IPort sender, EventArgs args)
        {


            Log.Info("Port closed: ", sender.ToStringSafe());
            using (_swapLock.Acquire(Profile))
            {
                _connected = false;


                var port = sender as INotifyPort;
                if (port != null)
                    Detach(port);
                RemoveCurrentPort();
                OnDisconnected();
                _watchdogTimer?.Stop();
                if (!_disposing)
                    RestartPollTimer();
            }
        }

        /// <summary>
        /// Only detaches and forgets the port; closing is left to Stop and Dispose.
        /// </summary>
        private void RemoveCurrentPort()
        {
            using (_swapLock.Acquire())
            {
                Detach(_currentPort);
                _currentPort = null;
                _portProxy.ParentPort = null;
            }
        }

        public void Dispose()
        {
            Log.Info("Disposing");
            Dispose(true);
        }

        /// <summary>
        /// _disposing is set before anything else, so timer ticks and close events arriving during
        /// teardown return early.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (_disposing)
                return;
            _disposing = true;
            _dispatcher.Stop();
            _reconnectTimer.Dispose();

            if(_watchdogTimer != null)
            {
                _watchdogTimer.WatchdogTimeout -= WatchdogTimer_WatchdogTimeout;
                _watchdogTimer.Dispose();
            }

            // Captured first because RemoveCurrentPort nulls the field. Closing after the detach
            // means this client's port_PortClosed does not run for its own shutdown.
            var port = _currentPort;
            RemoveCurrentPort();
            if (port != null && port.IsOpen)
                port.Close();

            _connected = false;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs after TryConnect releases the lock. The watchdog reset makes its window start at
        /// connection time rather than at the last message of an earlier connection.
        /// </summary>
        protected virtual void OnConnected()
        {
            _connected = true;
            this.Connected?.Invoke(this);
            _watchdogTimer?.Reset();
        }

        /// <summary>
        /// Called from port_PortClosed while _swapLock is held.
        /// </summary>
        protected virtual void OnDisconnected()
        {
            _connected = false;
            this.Disconnected?.Invoke(this);
        }
    }

    /// <summary>
    /// Protobuf message tagged with ProtoInterProc id 39 that carries DetailedRequestResultsDTO
    /// items. The list is created with the object and never replaced, so it is filled in place.
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(39)]
    public class DetailedData : IInterProcMessage
    {
        [ProtoBuf.ProtoMember(1)]
        public System.Collections.Generic.List<DetailedRequestResultsDTO> DetailedRequestResults => _detailedRequestResults;
        readonly System.Collections.Generic.List<DetailedRequestResultsDTO> _detailedRequestResults = new System.Collections.Generic.List<DetailedRequestResultsDTO>();

        public DetailedData()
        {
        }
    }

    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(17)]
    public class LogEntryDTO : IInterProcMessage
    {
        [ProtoBuf.ProtoMember(1)]
        public string Message { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public DateTime Time { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public int Level { get; set; }

        /// <summary>
        /// Parsed from Message on first read and cached. A result of -1 is not cached, so a message
        /// without an id is parsed again on each read, while a found id stays even if Message is
        /// later changed.
        /// </summary>
        public int PmuId
        {
            get
            {
                if (_pmuId < 0)
                    _pmuId = GetPmuId();
                return _pmuId;
            }            
        }
        int _pmuId = -1;

        /// <summary>
        /// Example: "abc [Pmu12] x" has "[Pmu" at 4, so idx becomes 8, the closing bracket is found
        /// at 10, the length is 2, and "12" parses to 12.
        /// </summary>
        public int GetPmuId()
        {
            var message = this.Message;
            if (message.IsNullOrEmpty())
                return -1;

            int idx = message.IndexOf("[Pmu");
            if (idx >= 0)
            {
                idx = idx + 4; //go past [Pmu
                int endIdx = message.IndexOf("]", idx);
                // The search starts at idx, which is at least 4, so a value above 0 just means a
                // closing bracket was found.
                if (endIdx > 0)
                {
                    int substrLen = endIdx - idx;
                    // At most four characters are parsed: "[Pmu123456]" yields 1234, and text such
                    // as "[PmuX]" fails TryParse and gives -1.
                    if (substrLen > 4)
                        substrLen = 4;
                    int parsedPmuId = 0;
                    if (int.TryParse(message.Substring(idx, substrLen), out parsedPmuId))
                        return parsedPmuId;
                }
            }

            return -1;
        }

        public LogEntryDTO()
        {
        }

        public LogEntryDTO(string message, DateTime time, int level)
        {
            Message = message;
            Time = time;
            Level = level;
        }
    }

    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(40)]
    public class PmuLogItems : IInterProcMessage
    {
        [ProtoBuf.ProtoMember(1)]
        public System.Collections.Generic.List<LogEntryDTO> Logs => _logs;
        private readonly System.Collections.Generic.List<LogEntryDTO> _logs = new System.Collections.Generic.List<LogEntryDTO>();

        public PmuLogItems()
        {
        }

        /// <summary>
        /// The given logs are copied into the owned list; passing null makes AddRange throw.
        /// </summary>
        public PmuLogItems(System.Collections.Generic.IEnumerable<LogEntryDTO> logs)
        {
            _logs.AddRange(logs);
        }
    }

    /// <summary>
    /// Stores the integer id placed on interprocess message classes (4, 17, 39 and 40 in this
    /// code); it only holds the value.
    /// </summary>
    public class ProtoInterProcAttribute : Attribute
    {
        readonly int _id;
        public int Id => _id;
        
        public ProtoInterProcAttribute(int id)
        {
            _id = id;
        }
    }

    /// <summary>
    /// Envelope around one IInterProcMessage. A new instance starts with Version set to
    /// CurrentVersion (2), and a Version read from the stream replaces it.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class InterProcMsgWrapper
    {
        [ProtoBuf.ProtoMember(1)]
        public int Version { get; set; }

        /// <summary>
        /// A mutable static field rather than a constant, so changing it affects every wrapper
        /// constructed afterwards.
        /// </summary>
        public static int CurrentVersion = 2;

        [ProtoBuf.ProtoMember(2)]
        public IInterProcMessage Message { get; set; }

        public InterProcMsgWrapper()
        {
            Version = CurrentVersion;
        }
    }
}
