/*
 * Runs one C37.118 data or configuration stream over ports supplied by an IPortProvider, in PDC
 * client or PMU server mode. Incoming bytes pass from the current port through PortProxy and
 * PortDataProducer into a CompositeParserConsumer. Frames queued by Send are written to the same
 * proxy by an asynchronous dispatcher. Each new port replaces the proxy's parent port; in
 * PdcClient mode, a UDP client port is first accepted only if its initial packet parses to a frame
 * with the expected source id. Port swaps, writes and start/stop share _portLock, and in PdcClient
 * mode a watchdog closes the proxy when it is not reset in time.
 */
using static Obtarel.Pmu.Concentrator.Settings;
namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    using System;
    using System.Collections.Generic;
    using Obtarel.Connections;
    using Obtarel.Connections.Commands;
    using Obtarel.Connections.PortProviders;
    using Obtarel.Connections.Ports;
    using Obtarel.Parsing;
    using Obtarel.Pmu.C37_118;
    using Obtarel.Pmu.C37_118.Messages;
    using Obtarel.Pmu.C37_118.Serializers;
    using Obtarel.Pmu.Concentrator.C37_118.Parsers;
    using Obtarel.Pmu.Concentrator.PmuState;
    using Obtarel.Pmu.Entities;
    using Obtarel.Threading;
    using Obtarel.Timers;
    using UdpClientPort = Obtarel.Connections.PortProviders.UdpServerPortProvider.UdpClientPort;

    public class PmuStream
    {
        private readonly PmuLog Log;

        public enum PmuStreamType
        {
            Data,
            Config
        }
        public enum PmuStreamMode
        {
            PdcClient,
            PmuServer
        }

        private readonly PmuStreamType _type;
        private readonly string _name;
        /// <summary>
        /// Text form of the current port. It is kept after that port closes until a new port
        /// arrives, and is null before the first port or when the port's ToString throws.
        /// </summary>
        private string _portName;
        private readonly WatchdogTimer _watchdogTimer;

        private readonly IPortProvider _portProvider;
        /// <summary>
        /// Created with no parent port. PortProvider_NewPortAvailable installs each accepted port
        /// and port_PortClosed removes it, so the producer and command dispatcher built on the
        /// proxy outlive individual ports.
        /// </summary>
        private readonly PortProxy _portProxy;
        private readonly IPortDataProducer _portDataProducer;

        private readonly ParserErrorAlerter _parserErrorLogger;
        private readonly CompositeParserConsumer _parser;
        /// <summary>
        /// Decouples Send callers from the port: items are queued here and FlushToPort writes them
        /// in batches.
        /// </summary>
        private readonly AsyncListConsumer<byte[]> _outputDataDispatcher;
        private readonly ICommandDispatcher _commandDispatcher;

        private readonly SerializationOptions _serializationOptions;
        private readonly TimedLock _portLock;
        private readonly int _sourceId; // expected pmu id, for validating connecting devices
        private readonly IC37118ConfigProvider _configProvider;
        private readonly PmuStreamMode _mode;
        /// <summary>
        /// Selects the timestamp-wrapping parser variants in PdcClient mode; it has no effect in
        /// PmuServer mode.
        /// </summary>
        private readonly bool _useWrappedParsers;

        public PmuStreamType Type => _type;

        public string Name => _name;

        public string PortName => _portName;

        public WatchdogTimer WatchdogTimer => _watchdogTimer;

        public IPortProvider PortProvider => _portProvider;

        public PortProxy PortProxy => _portProxy;

        public IPortDataProducer PortDataProducer => _portDataProducer;

        public CompositeParserConsumer CompositeParser => _parser;

        public ICommandDispatcher CommandDispatcher => _commandDispatcher;

        public PmuStream(PmuStreamType type, IPortProvider provider, int sourceId, IC37118ConfigProvider configProvider,
            C37118Settings settings, PmuStreamMode mode, SerializationOptions serializationOptions,
            bool asyncParsing, bool useWrappedParsers)
        {
            Log = new PmuLog(sourceId, typeof(PmuStream));
            _type = type;
            // Ends in ": " so log messages and ToString can append text directly, giving for
            // example "Data stream: starting".
            _name = $"{type} stream: ";
            _portLock = new TimedLock($"{type}PmuStream");
            _sourceId = sourceId;
            _configProvider = configProvider;
            _mode = mode;

            _portProvider = provider;
            _portProxy = new PortProxy(null, PortProxy.ProxyOptions.None);
            _portDataProducer = new PortDataProducer(_portProxy);
            _parser = new CompositeParserConsumer(asyncParsing);
            _parserErrorLogger = new ParserErrorAlerter(sourceId, _parser);
            _commandDispatcher = new CommandDispatcher(_portProxy);

            _outputDataDispatcher = new AsyncListConsumer<byte[]>(FlushToPort)
            {
                OptimalQueueLengthForConsumer = 1,
                ItemsProducedTimeout = -1,  // do not drop old data
                
            };

            // Created here, but started only by Start and only in PdcClient mode.
            _watchdogTimer = WatchdogTimer.UsingIntervalMs(settings.WatchdogTimeoutMs);

            _serializationOptions = serializationOptions;

            _watchdogTimer.WatchdogTimeout += WatchdogTimer_WatchdogTimeout;
            _useWrappedParsers = useWrappedParsers;

            // The same method also configures the temporary parser used to vet UDP initial
            // packets, so both parsers recognise the same frames.
            ConfigureParser(_parser);
            Log.Info($"{_name}init done");
        }

        /// <summary>
        /// PdcClient mode registers five parsers, with or without the timestamp wrapper: data
        /// frames, configuration frames through both the plain and the detailed serializer, header
        /// frames and command frames. The configuration serializers are built through factories
        /// carrying the stream's serialization options. PmuServer mode registers only the command
        /// frame parser.
        /// </summary>
        private void ConfigureParser(CompositeParserConsumer parser)
        {
            if (_mode == PmuStreamMode.PdcClient)
            {
                if (_useWrappedParsers)
                {
                    parser.AddParser<DataFrame>(C37118Parser.CreateWithTimestampWrapper<DataFrame, DataFrameSerializer>(_configProvider));
                    parser.AddParser<ConfigurationFrame>(C37118Parser.CreateWithTimestampWrapper<ConfigurationFrame, ConfigurationFrameSerializer>(_configProvider, () => new ConfigurationFrameSerializer(_serializationOptions)));
                    parser.AddParser<ConfigurationFrame>(C37118Parser.CreateWithTimestampWrapper<ConfigurationFrame, ConfigurationDetailedFrameSerializer>(_configProvider, () => new ConfigurationDetailedFrameSerializer(_serializationOptions)));
                    parser.AddParser<HeaderFrame>(C37118Parser.CreateWithTimestampWrapper<HeaderFrame, HeaderFrameSerializer>(_configProvider));
                    parser.AddParser<CommandFrame>(C37118Parser.CreateWithTimestampWrapper<CommandFrame, CommandFrameSerializer>(_configProvider));
                }
                else
                {
                    parser.AddParser<DataFrame>(C37118Parser.Create<DataFrame, DataFrameSerializer>(_configProvider));
                    parser.AddParser<ConfigurationFrame>(C37118Parser.Create<ConfigurationFrame, ConfigurationFrameSerializer>(_configProvider, () => new ConfigurationFrameSerializer(_serializationOptions)));
                    parser.AddParser<ConfigurationFrame>(C37118Parser.Create<ConfigurationFrame, ConfigurationDetailedFrameSerializer>(_configProvider, () => new ConfigurationDetailedFrameSerializer(_serializationOptions)));
                    parser.AddParser<HeaderFrame>(C37118Parser.Create<HeaderFrame, HeaderFrameSerializer>(_configProvider));
                    parser.AddParser<CommandFrame>(C37118Parser.Create<CommandFrame, CommandFrameSerializer>(_configProvider));
                }
            }
            else
            {
                parser.AddParser<CommandFrame>(C37118Parser.Create<CommandFrame, CommandFrameSerializer>(_configProvider));
            }
        }

        /// <summary>
        /// Input reaches the parser only while the stream is running and a port is attached; bytes
        /// that arrive at any other time are dropped and logged.
        /// </summary>
        private void PortDataProducer_ItemProduced(object sender, ProducedItemEventArgs<byte[]> e)
        {
            if (Running && _portOpen)
            {
                _parser.ConsumeItem(e.Item);
            }
            else
            {
                Log.Info("Port closed, discarding input data");
            }
        }

        public bool Running { get; private set; }

        /// <summary>
        /// Running is tested again under the lock, so two concurrent callers start the stream only
        /// once.
        /// </summary>
        public void Start()
        {
            Log.Info($"{_name}starting");
            if (Running)
            {
                Log.Info($"{_name}already running");
                return;
            }
            using (_portLock.Acquire())
            {
                if (Running)
                {
                    Log.Info($"{_name}already running");
                    return;
                }
                Running = true;
                Attach();
                _outputDataDispatcher.Start();
                // The provider is started after the handlers are attached, so ports it reports
                // straight away reach PortProvider_NewPortAvailable.
                _portProvider.Start();
                if (_mode == PmuStreamMode.PdcClient)
                {
                    // watchdog only needed for incoming data stream
                    _watchdogTimer.Start();
                }
            }
            OnStarted();
        }

        public void Stop()
        {
            Log.Warn($"{_name}stopping");
            if (!Running)
            {
                Log.Info($"{_name}already stopped");
                return;
            }
            using (_portLock.Acquire())
            {
                if (!Running)
                {
                    Log.Info($"{_name}already stopped");
                    return;
                }
                // Handlers are removed first, so no new port or input is accepted while the
                // dispatcher, provider, proxy and watchdog are shut down.
                Detach();
                Running = false;
                _outputDataDispatcher.Stop();
                _portProvider.Stop();
                _portProxy.Close();
                _watchdogTimer.Stop();
            }
            OnStopped();
        }

        public event Action<PmuStream> Started;
        private void OnStarted()
        {
            Started?.Invoke(this);
        }

        public event Action<PmuStream> Stopped;
        private void OnStopped()
        {
            Stopped?.Invoke(this);
        }


        public event Action<PmuStream> NewPortAvailable;
        private void OnNewPortAvailable()
        {
            NewPortAvailable?.Invoke(this);
        }

        /// <summary>
        /// Start and Stop are the only callers of this pair, and their Running guards keep each
        /// handler subscribed at most once.
        /// </summary>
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

        /// <summary>
        /// Closed ports are rejected and, in PdcClient mode, UDP client ports are vetted. The
        /// previous parent port is then closed, and the new one is installed and watched for
        /// closing.
        /// </summary>
        private void PortProvider_NewPortAvailable(IPortProvider source, INotifyPort port)
        {
            if (!port.IsOpen)
            {
                Log.Warn($"{_name}Port already closed");
                return;
            }
            using (_portLock.Acquire())
            {
                Log.Info($"{_name}new port available");
                // Only UDP client ports are inspected here; other port types in PdcClient mode,
                // and every port in PmuServer mode, are accepted without checking data.
                if (_mode == PmuStreamMode.PdcClient && port is UdpClientPort)
                {
                    var udpPacket = ((UdpClientPort)port).InitPacket;
                    // this is a UDP c37.118 pmu server stream, init a parser and check whether the packet contains a valid header frame
                    if (udpPacket.Data.Length == 0)
                    {
                        Log.Warn($"{_name}Initial packet does not contain any data, closing");
                        port.Close();
                        return;
                    }
                    // Created with asynchronous parsing off, so the check below can read
                    // parserResult as soon as ConsumeItem returns.
                    var initialParser = new CompositeParserConsumer(false);
                    IParserResult parserResult = null;
                    ConfigureParser(initialParser);
                    initialParser.SuccessfullyParsed += (data, sender, result) =>
                    {
                        // Each successful parse overwrites the result, so the last frame found in
                        // the packet is the one that gets checked.
                        parserResult = result;
                    };
                    initialParser.ConsumeItem(udpPacket.Data);
                    initialParser.Stop();

                    if (parserResult == null || !parserResult.Success())
                    {
                        Log.Warn($"{_name}Initial packet does not contain a valid frame, closing port");
                        port.Close();
                        return;
                    }

                    var foundFrame = parserResult.Value as FrameBase;
                    // ReSharper disable once PossibleNullReferenceException
                    if (foundFrame.SourceId != _sourceId)
                    {
                        // On a source id mismatch the method returns without closing the port and
                        // without replacing the current one.
                        Log.Info($"{_name}different pmu id, ignoring");
                        return;
                    }

                    Log.Info($"{_name}valid frame parsed ({foundFrame}). SHIT IS REAL");
                }

                // close current port (if any)
                _portProxy.ParentPort?.Close();

                // set and open new port
                Attach(port);
                // The open flag and the parent port are set together under the lock;
                // port_PortClosed clears both.
                _portOpen = true;
                _portProxy.ParentPort = port;
                try
                {
                    _portName = port.ToString();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    _portName = null;
                }

                // Gives the new port a full watchdog interval before data must arrive; in
                // PmuServer mode this does nothing.
                ResetWatchdog();
            }
            // Raised after the lock is released, and only when a port was installed; each early
            // return skips it.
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

        private volatile bool _portOpen;

        /// <summary>
        /// Detaches the handler, marks no port open, clears the proxy's parent and discards
        /// buffered parser input, so leftover bytes are not joined with data from the next port.
        /// </summary>
        private void port_PortClosed(IPort sender, EventArgs args)
        {
            Log.Info($"{_name}port closed (in pmu stream)");
            using (_portLock.Acquire())
            {
                Detach(sender as INotifyPort);
                _portOpen = false;
                _portProxy.ParentPort = null;
                _parser.ClearInputBuffer();
            }
        }

        /// <summary>
        /// Does nothing in PmuServer mode, where Start never starts the watchdog.
        /// </summary>
        public void ResetWatchdog()
        {
            if (_mode == PmuStreamMode.PdcClient)
            {
                _watchdogTimer.Reset();
            }
        }

        /// <summary>
        /// On expiry in PdcClient mode, the current port is closed through the proxy.
        /// </summary>
        private void WatchdogTimer_WatchdogTimeout(WatchdogTimer sender)
        {
            if (_mode == PmuStreamMode.PmuServer)
            {
                // watchdog only needed for pdc client mode
                return;
            }
            Log.Info($"{_name} watchdog timeout");
            _portProxy.Close();
        }

        /// <summary>
        /// Called by the output dispatcher with queued buffers. If no port is open the whole batch
        /// is discarded rather than kept. An exception from any write is logged, and the rest of
        /// that batch is not written.
        /// </summary>
        private void FlushToPort(IList<byte[]> buffers)
        {
            if (!_portOpen) return;
            try
            {
                using (_portLock.Acquire())
                {
                    // Checked again under the lock because the port may close between the first
                    // check and acquiring the lock.
                    if (!_portOpen) return;
                    foreach (var buffer in buffers)
                    {
                        Log.Debug($"Writing ", buffer.Length, " bytes to port");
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
        /// Returns as soon as the data is queued; the write happens later on the dispatcher, and
        /// only if a port is open at that moment.
        /// </summary>
        public void Send(byte[] data)
        {
            _outputDataDispatcher.ConsumeItem(data);
        }

        /// <summary>
        /// Stream name followed by the current port text; before any port has been seen this is
        /// just "Config stream: " or "Data stream: ".
        /// </summary>
        public override string ToString()
        {
            return $"{_name}{_portName}";
        }
    }
}
