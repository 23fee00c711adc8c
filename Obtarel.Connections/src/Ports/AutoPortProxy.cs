/*
 * Keeps a connection of a given PortType usable behind one stable PortProxy. The port provider
 * built from the settings announces each newly opened port, and that port becomes the proxy's
 * parent until it reports closing or the watchdog closes it. Incoming data travels from the proxy
 * through PortDataProducer to the composite parser, but only while running and while a port is
 * open. Outgoing data from Send is queued on an asynchronous dispatcher and written to the proxy
 * by FlushToPort. A single TimedLock serialises start, stop, port switches and writes, and Start
 * must run first because the event handlers are only attached there.
 */
using System;
using log4net;
using Obtarel.Connections.Commands;
using Obtarel.Connections.PortProviders;
using Obtarel.Parsing;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Connections.Ports
{
    public class AutoPortProxy
    {
        private readonly string _name;
        private readonly WatchdogTimer _watchdogTimer;
        private readonly IPortProvider _portProvider;
        private readonly Ports.PortProxy _portProxy;
        private readonly IPortDataProducer _portDataProducer;
        private readonly CompositeParserConsumer _parser;
        /// <summary>
        /// Hands buffers given to Send to FlushToPort through its own queue, so Send itself never
        /// writes to the port or waits for the port lock.
        /// </summary>
        private readonly AsyncListConsumer<byte[]> _outputDataDispatcher;
        private readonly ICommandDispatcher _commandDispatcher;
        /// <summary>
        /// Guards the Running transitions, every change of the proxy's parent port and of
        /// _portOpen, and every write to the port.
        /// </summary>
        private readonly TimedLock _portLock;
        private static readonly ILog Log = LogManager.GetLogger(typeof(AutoPortProxy));

        public WatchdogTimer WatchdogTimer
        {
            get { return _watchdogTimer; }
        }

        public IPortProvider PortProvider
        {
            get { return _portProvider; }
        }

        public PortProxy PortProxy
        {
            get { return _portProxy; }
        }

        public IPortDataProducer PortDataProducer
        {
            get { return _portDataProducer; }
        }

        public CompositeParserConsumer CompositeParser
        {
            get { return _parser; }
        }

        public ICommandDispatcher CommandDispatcher
        {
            get { return _commandDispatcher; }
        }

        public AutoPortProxy(PortType portType, string portName, string baudRate, bool asyncParsing = false, string portDescription = null, int? watchdogTimeout = null)
            : this(new ConnectionSettings { PortType = portType, PortName = portName, BaudRate = baudRate }, asyncParsing, portDescription, watchdogTimeout)
        {
        }

        public AutoPortProxy(ConnectionSettings settings, bool asyncParsing = false, string portDescription = null, int? watchdogTimeout = null)
        {
            // With settings printing as "X" and description "front" the name is "AutoPortProxy:X
            // front "; the trailing space lets log calls append text directly.
            _name = "AutoPortProxy:" + settings + " ";

            if (portDescription != null)
                _name += portDescription + " ";

            _portLock = new TimedLock(_name);

            _portProvider = PortProviderFactory.GetPortProvider(settings);
            // Created without a parent; each port from PortProvider_NewPortAvailable is plugged
            // into it later, so the producer and the command dispatcher built on it stay the same
            // across reconnects.
            _portProxy = new PortProxy(null);
            _portDataProducer = new PortDataProducer(_portProxy);
            _parser = new CompositeParserConsumer(asyncParsing);
            _commandDispatcher = new CommandDispatcher(_portProxy);
            _outputDataDispatcher = new AsyncListConsumer<byte[]>(FlushToPort) { OptimalQueueLengthForConsumer = 1, ItemsProducedTimeout = -1 };

            // Without a timeout no watchdog exists, and every ?. call on it does nothing.
            if (watchdogTimeout != null)
            {
                _watchdogTimer = WatchdogTimer.UsingIntervalMs(watchdogTimeout.Value);
                _watchdogTimer.WatchdogTimeout += WatchdogTimer_WatchdogTimeout;
            }

            Log.Info(_portLock.Name + " init done");
        }

        #region Input data processing

        private void PortDataProducer_ItemProduced(object sender, ProducedItemEventArgs<byte[]> e)
        {
            // Drops data that arrives after Stop or after the port closed, so stale bytes never
            // reach the parsers.
            if (!Running || !_portOpen)
            {
                Log.Info("Port closed, discarding input data");
                return;
            }

            _parser.ConsumeItem(e.Item);
        }

        #endregion

        #region Start / stop

        public bool Running { get; private set; }

        public void Start()
        {
            Log.Info(_name + "starting");

            // Unlocked check for the common case, repeated inside the lock because another thread
            // may start the proxy between this check and Acquire.
            if (Running)
            {
                Log.Debug(_name + "already running");
                return;
            }

            using (_portLock.Acquire())
            {
                if (Running)
                {
                    Log.Debug(_name + "already running");
                    return;
                }

                // Set before the provider starts so that input from a port announced at once is
                // not discarded by the running check.
                Running = true;

                Attach();
                _outputDataDispatcher.Start();
                _portProvider.Start();
                _watchdogTimer?.Start();
            }

            // Raised after the lock is released, so handlers run without holding it.
            OnStarted();
        }

        public void Stop()
        {
            Log.Warn(_name + "stopping");

            if (!Running)
            {
                Log.Debug(_name + "already stopped");
                return;
            }

            using (_portLock.Acquire())
            {
                if (!Running)
                {
                    Log.Debug(_name + "already stopped");
                    return;
                }

                // Handlers are removed first so no new port or input is handled during shutdown;
                // the proxy is closed only after the provider has stopped.
                Detach();
                Running = false;
                _outputDataDispatcher.Stop();
                _portProvider.Stop();
                _portProxy.Close();
                _watchdogTimer?.Stop();
            }

            OnStopped();
        }

        public event Action<AutoPortProxy> Started;

        private void OnStarted()
        {
            Started?.Invoke(this);
        }

        public event Action<AutoPortProxy> Stopped;

        private void OnStopped()
        {
            Stopped?.Invoke(this);
        }

        public event Action<AutoPortProxy> NewPortAvailable;

        private void OnNewPortAvailable()
        {
            NewPortAvailable?.Invoke(this);
        }

        #endregion

        #region Attach / detach

        private void Attach()
        {
            _portDataProducer.ItemProduced += PortDataProducer_ItemProduced;
            _portProvider.NewPortAvailable += PortProvider_NewPortAvailable;
        }

        private void Detach()
        {
            _portProvider.NewPortAvailable -= PortProvider_NewPortAvailable;
            _portDataProducer.ItemProduced -= PortDataProducer_ItemProduced;
        }

        #endregion

        #region Port read handling

        private volatile bool _portOpen;

        /// <summary>
        /// Closes the previous parent, if any, before attaching the new one, and restarts the
        /// watchdog countdown for the new port.
        /// </summary>
        private void PortProvider_NewPortAvailable(IPortProvider source, INotifyPort port)
        {
            // Skips ports that closed before this handler ran; the check is outside the lock, so a
            // port can still close after it.
            if (!port.IsOpen)
            {
                Log.Warn(_name + "Port already closed");
                return;
            }

            using (_portLock.Acquire())
            {
                Log.Debug(_name + "new port available");
                _portProxy.ParentPort?.Close();
                Attach(port);
                // Set only after the old parent was closed, so the flag ends true for the new
                // port.
                _portOpen = true;
                _portProxy.ParentPort = port;
                ResetWatchdog();
            }

            OnNewPortAvailable();
        }

        private void Attach(INotifyPort port)
        {
            port.PortClosed += port_PortClosed;
        }

        private void Detach(INotifyPort port)
        {
            port.PortClosed -= port_PortClosed;
        }

        /// <summary>
        /// Clears the parent and the parser's buffered input, so half-received bytes from the
        /// closed port are not joined with data from the next port.
        /// </summary>
        private void port_PortClosed(IPort sender, EventArgs args)
        {
            Log.Debug(_name + "port closed");

            using (_portLock.Acquire())
            {
                Detach(sender as INotifyPort);
                _portOpen = false;
                _portProxy.ParentPort = null;
                _parser.ClearInputBuffer();
            }
        }

        /// <summary>
        /// Apart from a new port arriving, this is the only place the watchdog countdown is reset.
        /// </summary>
        public void ResetWatchdog()
        {
            _watchdogTimer?.Reset();
        }

        /// <summary>
        /// Only closes the parent port; the later clean-up depends on that port's PortClosed
        /// notification reaching port_PortClosed.
        /// </summary>
        private void WatchdogTimer_WatchdogTimeout(WatchdogTimer sender)
        {
            Log.Warn(_name + " watchdog timeout");
            _portProxy.ParentPort?.Close();
        }
        #endregion

        #region Output data processing

        /// <summary>
        /// Called by the dispatcher with the queued buffers. When no port is open the buffers are
        /// dropped, not retried. The open flag is checked again under the lock because the port may
        /// close while this waits for it. Write errors are logged and swallowed so they do not
        /// escape into the dispatcher.
        /// </summary>
        private void FlushToPort(System.Collections.Generic.IList<byte[]> buffers)
        {
            if (!_portOpen)
                return;

            try
            {
                using (_portLock.Acquire())
                {
                    if (!_portOpen)
                        return;

                    foreach (byte[] buffer in buffers)
                    {
                        Log.Debug("Writing " + buffer.Length + " bytes to port");
                        _portProxy.WriteData(buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Only queues the buffer; it is written only if a port is open when the dispatcher flushes
        /// it.
        /// </summary>
        public void Send(byte[] data)
        {
            _outputDataDispatcher.ConsumeItem(data);
        }
        #endregion

        public override string ToString()
        {
            return _name;
        }
    }
}
