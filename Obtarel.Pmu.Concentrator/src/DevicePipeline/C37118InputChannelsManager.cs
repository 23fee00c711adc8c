/*
 * Manages the input side of a C37.118 link to one PMU. It opens a data stream and, when a config
 * channel is set, a config stream, which is either separate or shared with the data stream. It
 * registers itself and helper consumers on their parsers, so configuration, data, header and
 * command frames come back through the ConsumeItem overloads. StateTransition runs on a 0.75 s
 * timer and after each relevant event. It checks which of CFG-2 and the header have arrived and
 * whether data is flowing, then sends throttled requests through the command dispatcher. Accepted
 * frames reset stream watchdogs and raise DeviceConnected, and a closed data port raises
 * DeviceDisconnected. Without a config channel the manager runs in spontaneous mode and only opens
 * the data stream.
 */
namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using log4net;
    using Obtarel.Collections;
    using Obtarel.Connections.Commands;
    using Obtarel.Connections.Ports;
    using Obtarel.Connections.PortProviders;
    using Obtarel.Core;
    using Obtarel.Extensions;
    using Obtarel.Parsing;
    using Obtarel.Pmu.C37_118.Messages;
    using Obtarel.Pmu.C37_118.Serializers;
    using Obtarel.Pmu.Concentrator.C37_118.Commands;
    using Obtarel.Pmu.Concentrator.C37_118.Consumers;
    using Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers;
    using Obtarel.Pmu.Concentrator.PmuState;
    using Obtarel.Pmu.Concentrator.PmuState.Messages;
    using Obtarel.Pmu.Concentrator.PmuState.Parsers;
    using Obtarel.Pmu.Concentrator.Watchdog;
    using Obtarel.Pmu.Entities;
    using Obtarel.Threading;
    using Obtarel.Timers;
    using Timer = Obtarel.Timers.Timer;

    /// <summary>
    /// Implements IConsumer for four frame types so one instance can be registered on the stream
    /// parsers for each of them; the casts in the constructor pick the overload.
    /// </summary>
    public class C37118InputChannelsManager : IDisposable, IConsumer<ConfigurationFrame>, IStoppable, IConsumer<DataFrame>, IConsumer<HeaderFrame>, IConsumer<CommandFrame>
    {
        /// <summary>
        /// Starts true and ResetConfigState sets it back to true, so in the shown code readiness
        /// depends on CFG-2 and the header.
        /// </summary>
        private bool _receivedCfg1 = true;
        private bool _receivedCfg2 = false;
        private bool _receivedHeader = false;
        /// <summary>
        /// True only when no config channel is configured; ReceivedConfigOrSpontaneous then reports
        /// ready without any config or header.
        /// </summary>
        private bool _spontaneousMode = false;

        /// <summary>
        /// Older header layout: a "OBTAREL PMU" line followed by "GPS LOC.:" with latitude and
        /// longitude plus their hemisphere letters.
        /// </summary>
        private static readonly Regex _headerGpsRegex = new Regex(@"OBTAREL PMU.*[\r\n]*GPS LOC.:\s*(?<lat>[\d\.]*),(?<lath>[SN]*),\s*(?<lng>[\d\.]*),(?<lngh>[WE]*)");
        /// <summary>
        /// Matches whitespace, "GPS_LOC:", then latitude digits, an N/S letter, longitude digits
        /// and an E/W letter. It is applied to the GPS_LOC value taken from the key-value block
        /// and, as a fallback, to raw header text.
        /// </summary>
        private static readonly Regex _headerGpsRegexV2 = new Regex(@"\sGPS_LOC:\s*(?<lat>[\d\.]*),(?<lath>[SN]*),\s*(?<lng>[\d\.]*),(?<lngh>[WE]*)");
        /// <summary>
        /// Each match needs whitespace before one of the listed keys and a newline after the value,
        /// so the value is the rest of that line, such as key FW with value "18".
        /// </summary>
        private static readonly Regex _keyValueRegex = new Regex("\\s(?<key>MODEL_NAME|MODEL_ID|SOURCE_ID|ALVEDEX_ID|SERIAL|FUNC|FW|BOOT_FW|BRANCH|GPS_LOC):\\s*(?<value>[^\\n]*)\\n");

        /// <summary>
        /// Data state is Stopped until a data frame arrives with config ready and a matching source
        /// id; a closed data port sets it back to Stopped.
        /// </summary>
        private enum DataState
        {
            Stopped = 0,
            ReceivedFirstDataFrame = 1
        }

        private readonly PmuLog Log;
        /// <summary>
        /// Reset on every accepted frame and on each new connection; StateTransition compares its
        /// elapsed seconds with maxSend to decide whether StartData must be resent.
        /// </summary>
        private readonly ElapsedTimer _frameRxTimer = ElapsedTimer.Create(true);
        /// <summary>
        /// Restarted on config reset and on each valid config frame. It is checked against 60 s
        /// when the data port closes, 5 s after StartData is sent, and 3 s while CFG-2 is still
        /// missing.
        /// </summary>
        private readonly ElapsedTimer _timeSinceLastCfgFrame = ElapsedTimer.Create(false);
        private DataState _dataState;
        private readonly int _pmuId;
        private readonly int _pdcId;
        private readonly Settings.C37118Settings _settings;
        private readonly Settings.PmuConnection _connSettings;

        private readonly IPortProvider _dataPortProvider;
        private readonly PmuStream _dataStream;

        private readonly IPortProvider _configPortProvider;
        private readonly PmuStream _configStream;

        private readonly C37118State _state;
        private readonly C37118InputConfigProvider _configFrameProvider;
        private readonly C37118ConfigStateManager _stateManager;
        private readonly C37118DataStreamMonitor _dataStreamMonitor;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly Timer _stateTransitionTimer;

        /// <summary>
        /// Time each command type was last sent, read by EnoughTimeSince to throttle repeats;
        /// entries are overwritten and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<CommandType, DateTime> _timeLastRequestSent = new ConcurrentDictionary<CommandType, DateTime>();
        /// <summary>
        /// Lets only one StateTransition run at a time; a caller that cannot acquire it skips that
        /// pass instead of waiting.
        /// </summary>
        private readonly SyncFlag _transitionGuard = new SyncFlag();
        private readonly IPmuContext _ctx;

        private volatile bool _disposed = false;
        /// <summary>
        /// Last data-frame second that was logged, so debug logging writes at most one data frame
        /// per distinct second.
        /// </summary>
        private uint _previousTimestamp = 0;

        public int PmuId => _pmuId;
        public int PdcId => _pdcId;
        public Settings.PmuConnection ConnectionSettings => _connSettings;
        public ICommandDispatcher CommandDispatcher => _commandDispatcher;
        public PmuStream DataStream => _dataStream;
        public PmuStream CfgStream => _configStream;

        public C37118InputChannelsManager(IPmuContext ctx, Settings.C37118Settings settings, Settings.PmuConnection connSettings, SerializationOptions serializationOptions, C37118State c37118State)
        {
            _ctx = ctx;
            _settings = settings;
            _connSettings = connSettings;
            _pmuId = connSettings.PmuId;
            // Outgoing commands carry this id; without a PdcId setting it equals the PMU id.
            _pdcId = connSettings.PdcId ?? _pmuId;
            Log = new PmuLog(_pmuId, LogManager.GetLogger(typeof(C37118InputChannelsManager)));

            Log.Info("Initializing C37118InputChannelsManager");

            // The asynchronous periodic timer re-runs StateTransition every 0.75 s, so lost
            // requests are retried even when no frames arrive.
            _stateTransitionTimer = new Timer("C37118InputChannelsManager_stateTransition", TimeSpan.FromSeconds(0.75), ConcurrencyMode.Asynchronous);
            _stateTransitionTimer.Elapsed += StateTransitionTimer_Elapsed;

            _state = c37118State;
            _configFrameProvider = new C37118InputConfigProvider(_state);

            _dataPortProvider = CreatePortProvider(connSettings.DataChannel);
            _dataStream = new PmuStream(PmuStream.PmuStreamType.Data, _dataPortProvider, _pmuId, _configFrameProvider, _settings, PmuStream.PmuStreamMode.PdcClient, serializationOptions, connSettings.AsyncDataFrameDispatch, connSettings.PacketsContainTimestampWrapper);
            // Only the data stream's port closure is hooked, so a closed separate config port does
            // not change IsConnected or the data state.
            _dataStream.PortProxy.PortClosed += DataStream_PortClosed;
            _dataStream.NewPortAvailable += NewPortAvailable;
            // The monitor is registered as a data-frame consumer at the end of the constructor.
            _dataStreamMonitor = new C37118DataStreamMonitor(ctx, _connSettings);

            if (connSettings.ConfigChannel != null)
            {
                // When both channels are equal, both fields point to one PmuStream. AddConsumer,
                // RemoveConsumer and ClosePort check reference equality, so that stream is not
                // handled twice.
                if (connSettings.ConfigChannel.Equals(connSettings.DataChannel))
                {
                    Log.Info("Data and config channels are equal, only one stream will be created");
                    _configPortProvider = _dataPortProvider;
                    _configStream = _dataStream;
                }
                else
                {
                    Log.Info("Config channel is different, two streams will be created");
                    _configPortProvider = CreatePortProvider(connSettings.ConfigChannel);
                    _configStream = new PmuStream(PmuStream.PmuStreamType.Config, _configPortProvider, _pmuId, _configFrameProvider, _settings, PmuStream.PmuStreamMode.PdcClient, serializationOptions, connSettings.AsyncDataFrameDispatch, connSettings.PacketsContainTimestampWrapper);
                    _configStream.NewPortAvailable += NewPortAvailable;
                }

                _spontaneousMode = false;
                // Clears CFG-2 and header flags so the first StateTransition after Start requests
                // them.
                ResetConfigState();
                _commandDispatcher = _configStream.CommandDispatcher;

                // The config state manager sees data and config frames. When it raises
                // MustRequestConfigFrame, its argument is ignored, the config flags are cleared
                // and a transition runs at once.
                _stateManager = new C37118ConfigStateManager(_state);
                _stateManager.MustRequestConfigFrame += s => StateManager_MustRequestConfigFrame();
                AddConsumer<DataFrame>(_stateManager);
                AddConsumer<ConfigurationFrame>(_stateManager);
            }
            else
            {
                Log.Info("No config channel: spontaneous mode");

                _configPortProvider = null;
                _configStream = null;
                // With no config stream, commands go to a DummyCommandDispatcher, and
                // StateTransition skips the request block because _configStream is null.
                _commandDispatcher = new DummyCommandDispatcher();

                _spontaneousMode = true;
                ResetConfigState();
            }

            // Casts are needed because the class implements IConsumer for four frame types, and
            // the generic AddConsumer must be bound to one of them each time.
            AddConsumer((IConsumer<DataFrame>)this);
            AddConsumer((IConsumer<ConfigurationFrame>)this);
            AddConsumer((IConsumer<HeaderFrame>)this);
            AddConsumer((IConsumer<CommandFrame>)this);
            AddConsumer((IConsumer<DataFrame>)_dataStreamMonitor);
        }

        /// <summary>
        /// Forces a fresh request cycle. CFG-2 is cleared, and the header is cleared only if it is
        /// needed, so the next StateTransition asks for both again.
        /// </summary>
        private void ResetConfigState()
        {
            Log.Debug("Clearing config state (except cfg1)");
            _receivedCfg1 = true;
            _receivedCfg2 = false;
            _receivedHeader = _connSettings.HeaderFrameNotNeeded;
            _timeSinceLastCfgFrame.Reset();
        }

        /// <summary>
        /// Readiness to start or accept data: always true in spontaneous mode, otherwise CFG-1 and
        /// CFG-2 must be received plus the header unless HeaderFrameNotNeeded is set.
        /// </summary>
        private bool ReceivedConfigOrSpontaneous
        {
            get
            {
                if (_spontaneousMode)
                    return true;

                return _receivedCfg1 && _receivedCfg2 && (_receivedHeader || _connSettings.HeaderFrameNotNeeded);
            }
        }

        private void StateTransitionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StateTransition();
        }

        /// <summary>
        /// Called for a new connection on either stream. A config-stream connection clears config
        /// state, because the device behind it may have a new config. With a shared stream the data
        /// stream is also the config stream, so it clears too.
        /// </summary>
        private void NewPortAvailable(PmuStream stream)
        {
            Log.Info($"C37.118 {stream.Name} new connection");
            _frameRxTimer.Reset();
            if (stream == _configStream)
            {
                ResetConfigState();
            }
            StateTransition();
        }

        /// <summary>
        /// Marks data as stopped and raises DeviceDisconnected. Config flags survive if a config
        /// frame arrived within the last 60 s, so a quick reconnect can send StartData without
        /// fetching config again.
        /// </summary>
        private void DataStream_PortClosed(IPort sender, EventArgs args)
        {
            Log.Info("C37.118 data channel port closed");
            _dataState = DataState.Stopped;
            OnDeviceDisconnected();
            if (_timeSinceLastCfgFrame.SecondsElapsed64 > 60)
            {
                ResetConfigState();
            }
        }

        private IPortProvider CreatePortProvider(Settings.PmuChannelConnection settings)
        {
            string hostname = settings.IpPort.ToString();
            if (settings.PortType == PortType.IPv4UDP || settings.PortType == PortType.IPv4TCP || settings.PortType == PortType.IPv4Both)
            {
                hostname = settings.IpAddressString + ":" + hostname;
            }
            return PortProviderFactory.GetPortProvider(settings.PortType, hostname);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The _disposed flag makes repeated Dispose calls no-ops. Stop runs before the timer is
        /// disposed so no new transition starts on a half-stopped manager.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing || _disposed)
                return;
            _disposed = true;
            Stop();
            _stateTransitionTimer.Dispose();
        }

        /// <summary>
        /// Registers the consumer on the data parser and, when it is a distinct stream, on the
        /// config parser too, so frames from either channel reach it.
        /// </summary>
        public void AddConsumer<T>(IConsumer<T> consumer)
        {
            _dataStream.CompositeParser.AddConsumer(consumer);
            if (_configStream != null && _configStream != _dataStream)
            {
                _configStream.CompositeParser.AddConsumer(consumer);
            }
        }

        public void RemoveConsumer<T>(IConsumer<T> consumer)
        {
            _dataStream.CompositeParser.RemoveConsumer(consumer);
            if (_configStream != null && _configStream != _dataStream)
            {
                _configStream.CompositeParser.RemoveConsumer(consumer);
            }
        }

        /// <summary>
        /// IsActive is set before the first transition runs synchronously, because StateTransition
        /// returns at once while inactive; the timer then keeps repeating it.
        /// </summary>
        public void Start()
        {
            if (IsActive)
            {
                Log.Info("C37.118 port providers are already running");
                return;
            }

            Log.Info("Starting C37118 channels");
            IsActive = true;
            if (_stateManager != null) _stateManager.Start();
            StateTransitionTimer_Elapsed(this, null);
            _stateTransitionTimer.Start();
        }

        private void StateManager_MustRequestConfigFrame()
        {
            Log.Debug("StateManager_MustRequestConfigFrame");
            ResetConfigState();
            StateTransition();
        }

        /// <summary>
        /// Handles CFG-1, CFG-2 and extended CFG-2 frames. A frame whose source id differs from
        /// PmuId is dropped before any state changes. A valid frame sets its received flag, resets
        /// the watchdogs and advances the state machine.
        /// </summary>
        public void ConsumeItem(ConfigurationFrame frame)
        {
            Log.Info($"Config frame received: {frame.VersionedFrameType}");
            if (Log.IsDebugEnabled)
                Log.Debug($"Config frame: {frame}{Environment.NewLine}{FrameDumper.Dump(frame)}");

            if (frame.SourceId != PmuId)
            {
                Log.Error("Frame.SourceId ({0}) does not match expected PmuId ({1})".FormatWith(frame.SourceId, PmuId));
                return;
            }

            _frameRxTimer.Reset();

            bool mappingChanged = false;

            if (_connSettings.GeneratePmuIDMappingsFromStationName)
            {
                Log.Info("PMU IDs will be mapped using cell station names");
                List<Settings.StationNameMapping> sharedMappings = _settings.CellMappings;

                List<Settings.StationNameMapping> cellMappings = new List<Settings.StationNameMapping>();

                // The lock serializes lookups and additions on the settings mapping list for every
                // thread that locks that same list.
                lock (sharedMappings)
                {
                    HashSet<string> stationNamesPresentInThisFrame = new HashSet<string>();

                    foreach (var cell in frame.ConfigurationCells)
                    {
                        var name = cell.StationName;

                        // A repeated station name aborts the whole frame before it is stored or
                        // saved. Mappings already added for earlier cells of this frame stay in
                        // the shared list.
                        if (stationNamesPresentInThisFrame.Contains(name))
                        {
                            Log.Error("Multiple cells in this config frame have the same station name - check if GeneratePmuIDMappingsFromStationName needs to be 'true'?");
                            return;
                        }

                        var existingMapping = sharedMappings.FirstOrDefault(m => m.StationName.Equals(name));

                        if (existingMapping == null)
                        {
                            // Picks the lowest free target id at or above
                            // StartingPmuIdForCellMappings. For example, with start 10 and ids 10
                            // and 11 taken, the loop tries 10, 11 and then settles on 12.
                            var candidateTargetId = _connSettings.StartingPmuIdForCellMappings - 1;
                            do
                            {
                                candidateTargetId++;
                                existingMapping = sharedMappings.FirstOrDefault(m => m.TargetId == candidateTargetId);
                            } while (existingMapping != null);

                            existingMapping = new Settings.StationNameMapping(name, (ushort)candidateTargetId);
                            sharedMappings.Add(existingMapping);
                            mappingChanged = true;
                        }

                        cellMappings.Add(existingMapping);
                        stationNamesPresentInThisFrame.Add(name);
                    }

                    // Keeps the shared list ordered by TargetId after new entries were appended.
                    sharedMappings.InsertionSort(m => m.TargetId);
                }

                // cellMappings holds one entry per cell in the same order as ConfigurationCells,
                // so index i pairs each cell with its mapping.
                for (int i = 0; i < frame.ConfigurationCells.Count; i++)
                {
                    var cell = frame.ConfigurationCells[i];
                    var map = cellMappings[i];

                    Log.Info("- Cfg cell \"{0}\" (initial source id: {1}) will be mapped as PMU#{2}".FormatWith(cell.StationName, cell.SourceId, map.TargetId));

                    // Rewrites the cell's source id in place, so every consumer that later reads
                    // this frame sees the mapped PMU number.
                    cell.SourceId = map.TargetId;
                }

                if (mappingChanged)
                {
                    // Settings are persisted only when a new mapping was created, not on every
                    // frame.
                    SettingsHelper<Settings>.Save();
                }
            }

            // Stored even when invalid; ConsumeItem(DataFrame) then sees the invalid config and
            // clears the CFG-2 flag so it is requested again.
            _state.InputConfig = frame;

            if (frame.IsInvalid())
            {
                Log.Warn("Invalid cfg frame: " + frame);
            }
            else
            {
                // Any other configuration frame type sets neither flag but still restarts the
                // config timer, resets the watchdogs and runs a transition.
                if (frame.VersionedFrameType.Type == FrameType.ConfigurationFrame1)
                {
                    _receivedCfg1 = true;
                }
                else if (frame.VersionedFrameType.Type == FrameType.ConfigurationFrame2 || frame.VersionedFrameType.Type == FrameType.ConfigurationFrame2Extended)
                {
                    _receivedCfg2 = true;
                }

                _timeSinceLastCfgFrame.Reset();
                // Resets both stream watchdogs; if the device was not yet marked connected, this
                // also raises DeviceConnected.
                ResetWatchdog(true, true);
                StateTransition();
            }
        }

        /// <summary>
        /// Handles each data frame. Until config is ready, frames only trigger a transition. After
        /// that, a frame with a matching source id marks data as flowing and resets the data
        /// watchdog.
        /// </summary>
        public void ConsumeItem(DataFrame frame)
        {
            if (Log.IsDebugEnabled)
            {
                if (frame.Timestamp.UnixSecondOfCentury != _previousTimestamp)
                {
                    Log.Debug("Data frame received: " + frame);  // If we receive dataframes every ms we could log.. a lot
                    _previousTimestamp = frame.Timestamp.UnixSecondOfCentury;
                }
            }

            if (!IsActive)
            {
                Log.Info("Received data frame but already shutting down");
                return;
            }

            _frameRxTimer.Reset();

            var cfg = _state.InputConfig;
            // A missing or invalid stored config clears CFG-2, so readiness drops and the next
            // transition requests a new config.
            var invalid = cfg == null || cfg.IsInvalid();
            if (invalid)
            {
                _receivedCfg2 = false;
            }

            if (!ReceivedConfigOrSpontaneous)
            {
                Log.Debug("Received data frame but no config yet");
                // The transition is throttled per command type, so a steady data flow without
                // config does not send a request on every frame.
                StateTransition();
            }
            else
            {
                // The source id is checked only once config is ready. Frames that arrive earlier
                // trigger a transition whatever their id.
                if (frame.SourceId != PmuId)
                {
                    Log.Error("Frame.SourceId ({0}) does not match expected PmuId ({1})".FormatWith(frame.SourceId, PmuId));
                    return;
                }

                // Once set, StateTransition stops a separate config stream and watches
                // _frameRxTimer to resend StartData after a silence.
                _dataState = DataState.ReceivedFirstDataFrame;
                ResetWatchdog(false, true);
            }
        }

        /// <summary>
        /// BeforeSendCommandFrame handlers receive the args object and may replace Command; the
        /// command held in args after they return is the one sent.
        /// </summary>
        private void SendCommandFrame(C37118Command command)
        {
            var args = new C37118SendCommandArgs { Command = command };
            OnBeforeSendCommandFrame(args);

            _commandDispatcher.SendRequest(args.Command);

            OnAfterSendCommandFrame(args);
        }

        /// <summary>
        /// Records the send time for SendExtendedCommand, then builds the command with the PDC id
        /// and the raw payload, plus an optional custom command type.
        /// </summary>
        public void SendExtendedCommandFrame(IIndexable<byte> data, ushort? customCommandType = null)
        {
            var cmdType = CommandType.SendExtendedCommand;
            Log.Info("Sending: ", cmdType, Environment.NewLine, data.DumpToFormattedHexString());
            ResetTimeSent(cmdType);
            SendCommandFrame(new C37118Command(_configFrameProvider, this._pdcId, cmdType, null, data, customCommandType));
        }

        public event Action<C37118SendCommandArgs> BeforeSendCommandFrame;

        private void OnBeforeSendCommandFrame(C37118SendCommandArgs args)
        {
            BeforeSendCommandFrame?.Invoke(args);
        }

        public event Action<C37118SendCommandArgs> AfterSendCommandFrame;

        private void OnAfterSendCommandFrame(C37118SendCommandArgs args)
        {
            AfterSendCommandFrame?.Invoke(args);
        }

        /// <summary>
        /// Incoming command frames are only logged and checked for source id; they change no state.
        /// </summary>
        public void ConsumeItem(CommandFrame frame)
        {
            Log.Info($"Command frame received: {frame}{Environment.NewLine}{FrameDumper.Dump(frame)}");

            if (frame.SourceId != PmuId)
            {
                Log.Error("Frame.SourceId ({0}) does not match expected PmuId ({1})".FormatWith(frame.SourceId, PmuId));
                return;
            }
        }

        /// <summary>
        /// Each Parse helper throws InvalidProgramException for a missing key and logs then
        /// rethrows conversion errors. The catch in ConsumeItem(HeaderFrame) ends header parsing at
        /// the first failure.
        /// </summary>
        private ushort ParseU16(HeaderFrame frm, Dictionary<string, string> props, string key)
        {
            if (!props.ContainsKey(key))
            {
                throw new InvalidProgramException($"STERINFO does not contain {key}");
            }

            try
            {
                return Convert.ToUInt16(props[key]);
            }
            catch (Exception ex)
            {
                Log.Error($"Error while parsing {frm.SourceId}", ex);
                throw;
            }
        }

        private uint ParseU32(HeaderFrame frm, Dictionary<string, string> props, string key)
        {
            if (!props.ContainsKey(key))
            {
                throw new InvalidProgramException($"STERINFO does not contain {key}");
            }

            try
            {
                return Convert.ToUInt32(props[key]);
            }
            catch (Exception ex)
            {
                Log.Error($"Error while parsing {frm.SourceId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the value as hexadecimal, so "1F" yields 31.
        /// </summary>
        private uint ParseU32Hex(HeaderFrame frm, Dictionary<string, string> props, string key)
        {
            if (!props.ContainsKey(key))
            {
                throw new InvalidProgramException($"STERINFO does not contain {key}");
            }

            try
            {
                return Convert.ToUInt32(props[key], 16);
            }
            catch (Exception ex)
            {
                Log.Error($"Error while parsing {frm.SourceId}", ex);
                throw;
            }
        }

        private string ParseString(HeaderFrame frm, Dictionary<string, string> props, string key)
        {
            if (!props.ContainsKey(key))
            {
                throw new InvalidProgramException($"STERINFO does not contain {key}");
            }

            return props[key];
        }

        /// <summary>
        /// Handles header frames. It marks the header received, then reads device identity,
        /// functions, firmware and GPS from a key-value block between begin and end markers.
        /// Without that block it only tries the GPS patterns on the raw text. A transition always
        /// runs at the end.
        /// </summary>
        public void ConsumeItem(HeaderFrame frame)
        {
            Log.Info("Header frame received");
            if (Log.IsDebugEnabled)
                Log.Debug($"Header frame: {frame}{Environment.NewLine}{FrameDumper.Dump(frame)}");

            if (frame.SourceId != PmuId)
            {
                Log.Error("Frame.SourceId ({0}) does not match expected PmuId ({1})".FormatWith(frame.SourceId, PmuId));
                return;
            }
            _frameRxTimer.Reset();

            // The header flag is set before parsing, so a malformed block does not cause the
            // header to be requested again.
            _receivedHeader = true;
            ResetWatchdog(true, true);

            // Header data

            int obtarelInfoBegin = frame.HumanReadableData.IndexOf("BEGIN_STERINFO_v1\n\n");
            int obtarelInfoEnd = frame.HumanReadableData.IndexOf("\nEND_STERINFO");

            // Both markers must be present; otherwise the raw text is searched only for GPS data.
            if (obtarelInfoBegin >= 0 && obtarelInfoEnd >= 0)
            {
                obtarelInfoBegin = obtarelInfoBegin + "BEGIN_STERINFO_v1\n\n".Length;
                // The substring starts after the begin marker and its blank line and stops before
                // the newline of the end marker.
                string obtarelInfoString = frame.HumanReadableData.Substring(obtarelInfoBegin, obtarelInfoEnd - obtarelInfoBegin);
                IPmuContextInternal ctx = _ctx as IPmuContextInternal;

                Dictionary<string, string> data = new Dictionary<string, string>();
                foreach (Match m in _keyValueRegex.Matches(obtarelInfoString))
                {
                    string key = m.Groups["key"].Value;
                    string val = m.Groups["value"].Value;
                    // A key seen twice keeps its last value.
                    data[key] = val;
                    Log.Info($" {key}: {val}");
                }

                try
                {
                    var type = ParseString(frame, data, "MODEL_NAME");
                    var alvedexID = ParseU16(frame, data, "ALVEDEX_ID");
                    Log.Info($"Received STERINFO Header from from C37 PMU#{frame.SourceId}, WAM PMU#{alvedexID}, type {type}");
                    // MODEL_ID is moved into the top byte before the subtype lookup; for example,
                    // 5 becomes 0x05000000.
                    var deviceSubtype = HelloV2MessageParser.GetDeviceSubtype((uint)ParseU16(frame, data, "MODEL_ID") << 24);
                    var functions = ParseU32Hex(frame, data, "FUNC");
                    var serial = ParseString(frame, data, "SERIAL");
                    var fw = ParseU16(frame, data, "FW");
                    var bootFw = ParseU16(frame, data, "BOOT_FW");
                    var branch = ParseString(frame, data, "BRANCH");
                    // The top bit of FW is read as the beta flag and then cleared, so 0x8012 gives
                    // beta with firmware 0x0012.
                    bool isBeta = fw.AreBitsSet(0x8000);
                    fw = fw.ClearBits(0x8000);
                    var fwVersion = new FwVersion(3, bootFw, fw, isBeta, branch);

                    // Properties are set only for a modem subtype or one with the listed device
                    // functions; for other subtypes the existing value is left unchanged.
                    if (deviceSubtype.ModemFunctions.HasValue)
                    {
                        ctx.Properties = PmuProperties.IsTelemetry | PmuProperties.HasLTE | PmuProperties.HasWiFi | PmuProperties.HasMetsens;
                    }
                    else if (deviceSubtype.DeviceFunctions.HasValue && deviceSubtype.DeviceFunctions.Value.IsAnyFlagSet(DeviceFunctions.MetSens | DeviceFunctions.eSense))
                    {
                        ctx.Properties = PmuProperties.HasMetsens | PmuProperties.HasWiFi | PmuProperties.IsTelemetry;
                    }

                    ctx.AlternativeId = ParseU16(frame, data, "ALVEDEX_ID");

                    // Modem subtypes fill ObtarelLink info, and other devices fill Functions,
                    // FwVersion and SerialNumber on the context.
                    if (deviceSubtype.ModemFunctions.HasValue)
                    {
                        var modemFunctions = HelloObtarelLinkMessageParser.GetFunctions(frame.SourceId, functions);
                        ctx.ObtarelLink = new ObtarelLinkInfo
                        {
                            Functions = modemFunctions,
                            FwVersion = fwVersion,
                            PmuId = frame.SourceId,
                            SerialNumber = serial,
                            Mode = PmuMode.ConnectedToObtarelLink
                        };
                    }
                    else
                    {
                        var pmuFunctions = HelloV2MessageParser.GetFunctions(frame.SourceId, functions);
                        ctx.Functions = new DeviceFunctionsInfo(pmuFunctions, pmuFunctions);
                        ctx.FwVersion = fwVersion;
                        ctx.SerialNumber = serial;
                    }

                    // GPS_LOC is required. If it is missing, the helper throws after the context
                    // has already been updated with identity and firmware.
                    var gpsLocation = ParseString(frame, data, "GPS_LOC");

                    // Adds the leading space and key because the V2 pattern needs whitespace
                    // followed by "GPS_LOC:" before the value.
                    string allGpsInfo = " GPS_LOC:" + (gpsLocation);
                    var gpsMatch = _headerGpsRegexV2.Match(allGpsInfo ?? "");
                    if (gpsMatch.Success)
                    {
                        var lat = gpsMatch.Groups["lat"].Value;
                        var latH = gpsMatch.Groups["lath"].Value;
                        var lng = gpsMatch.Groups["lng"].Value;
                        var lngH = gpsMatch.Groups["lngh"].Value;

                        // The location is stored only when both coordinates parse; otherwise the
                        // context keeps its previous location.
                        if (NmeaLocationParser.TryParse(lat, latH, out double lat_) &&
                            NmeaLocationParser.TryParse(lng, lngH, out double lng_))
                        {
                            var loc = new GpsLocation("Parsed from OBTAREL Header frame", lat_, lng_);
                            Log.Info("Header frame contains GPS info: ", loc);

                            ctx.GpsLocation = loc;
                        }
                    }
                    else
                    {
                        Log.Info("Header frame does not contain OBTAREL PMU-R2 info");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure ends parsing, and context fields assigned before the failure
                    // keep their new values.
                    Log.Error("Error while parsing hdr", ex);
                }
            }
            else
            {
                // GPS info

                var gpsMatch = _headerGpsRegex.Match(frame.HumanReadableData ?? "");
                // Falls back to the newer GPS pattern when the older two-line layout is not found.
                if (!gpsMatch.Success)
                {
                    gpsMatch = _headerGpsRegexV2.Match(frame.HumanReadableData ?? "");
                }
                if (gpsMatch.Success)
                {
                    var lat = gpsMatch.Groups["lat"].Value;
                    var latH = gpsMatch.Groups["lath"].Value;
                    var lng = gpsMatch.Groups["lng"].Value;
                    var lngH = gpsMatch.Groups["lngh"].Value;

                    if (NmeaLocationParser.TryParse(lat, latH, out double lat_) &&
                        NmeaLocationParser.TryParse(lng, lngH, out double lng_))
                    {
                        var loc = new GpsLocation("Parsed from OBTAREL Header frame", lat_, lng_);
                        Log.Info("Header frame contains GPS info: ", loc);

                        IPmuContextInternal ctx = _ctx as IPmuContextInternal;
                        ctx.GpsLocation = loc;
                        // A header with only GPS data also sets the properties used for telemetry
                        // devices.
                        ctx.Properties = PmuProperties.HasMetsens | PmuProperties.HasWiFi | PmuProperties.IsTelemetry;
                    }
                }
                else
                {
                    Log.Info("Header frame does not contain OBTAREL PMU-R2 info");
                }
            }

            StateTransition();
        }

        /// <summary>
        /// Does nothing while inactive. Otherwise it resets the requested stream watchdogs and the
        /// frame timer, and on the first call after a disconnect it raises DeviceConnected.
        /// </summary>
        private void ResetWatchdog(bool config, bool data)
        {
            if (!IsActive)
            {
                Log.Info("ResetWatchdog called but IsActive is false");
                return;
            }

            if (config && _configStream != null)
            {
                _configStream.ResetWatchdog();
            }

            if (data && _dataStream != null)
            {
                _dataStream.ResetWatchdog();
            }

            _frameRxTimer.Reset();
            if (!IsConnected)
            {
                Log.Debug("Just connected, notifying");
                OnDeviceConnected();
            }
        }

        /// <summary>
        /// Nop is ignored. Other types are timestamped for throttling and sent with the PDC id and
        /// no payload.
        /// </summary>
        private void SendCommandToPmu(CommandType cmdType)
        {
            if (cmdType != CommandType.Nop)
            {
                Log.Debug("Sending: " + cmdType);
                ResetTimeSent(cmdType);

                SendCommandFrame(new C37118Command(_configFrameProvider, this._pdcId, cmdType, null, null, null));
            }
        }

        /// <summary>
        /// Single pass of the state machine. It opens the config stream and requests missing config
        /// or header or StartData. Once ready, it opens the data stream, resends StartData after
        /// silence, and stops a separate config stream while data flows.
        /// </summary>
        private void StateTransition()
        {
            if (_transitionGuard.TryAcquire())
            {
                try
                {
                    if (!IsActive)
                        return;

                    if (_configStream != null)
                    {
                        // Request work is needed while config is incomplete or data has not
                        // started.
                        if (!ReceivedConfigOrSpontaneous || _dataState == DataState.Stopped)
                        {
                            if (!ReceivedConfigOrSpontaneous)
                                Log.Debug("Haven't received config yet");
                            else
                                Log.Debug("Ready to receive frames, but data stream is stopped");

                            if (!_configStream.Running)
                            {
                                Log.Debug("Opening config stream");
                                _configStream.Start();
                            }

                            // Requests are sent only on an open config port; otherwise the next
                            // timer tick retries.
                            if (_configStream.PortProxy.IsOpen)
                            {
                                var cfg1Cmd = CommandType.SendConfigFrame1;
                                var cfg2Cmd = CommandType.SendConfigFrame2;
                                var hdrCmd = CommandType.SendHeaderFrame;
                                // A 0.5 s throttle with a 0.75 s timer means each missing item is
                                // requested at most about once per tick.
                                const double txThreshold = 0.5;

                                if (!_receivedCfg1 && EnoughTimeSince(cfg1Cmd, txThreshold))
                                {
                                    SendCommandToPmu(cfg1Cmd);
                                }

                                if (!_receivedCfg2 && EnoughTimeSince(cfg2Cmd, txThreshold))
                                {
                                    SendCommandToPmu(cfg2Cmd);
                                    // When CFG-2 has been missing for over 3 s, this restarts the
                                    // config timer. That timer also gates the 60 s reset on port
                                    // close and the 5 s check below.
                                    if (_timeSinceLastCfgFrame.SecondsElapsed64 > 3)
                                    {
                                        Log.Debug("Cfg frame request was sent, but no response received yet");
                                        _timeSinceLastCfgFrame.Reset();
                                    }
                                }

                                if (!_receivedHeader && EnoughTimeSince(hdrCmd, txThreshold))
                                {
                                    SendCommandToPmu(hdrCmd);
                                }

                                // StartData is requested only when config is ready, with the
                                // default 0.5 s throttle.
                                if (ReceivedConfigOrSpontaneous && _dataState == DataState.Stopped && EnoughTimeSince(CommandType.StartData))
                                {
                                    SendCommandToPmu(CommandType.StartData);
                                    // If a config frame arrived less than 5 s ago, the config
                                    // watchdog is reset; this also raises DeviceConnected if the
                                    // device is not yet marked connected.
                                    if (_timeSinceLastCfgFrame.SecondsElapsed64 < 5)
                                    {
                                        ResetWatchdog(true, false);
                                    }
                                }
                            }
                            else
                            {
                                Log.Debug("Config port is not yet open");
                            }
                        }
                    }

                    if (ReceivedConfigOrSpontaneous)
                    {
                        if (!_dataStream.Running)
                        {
                            Log.Debug("Opening data stream");
                            _dataStream.Start();
                        }

                        // The silence limit in seconds is one third of the watchdog timeout, and
                        // never below 3. For example, 15000 ms gives 5 and 6000 ms gives 3.
                        var maxSend = Math.Round(Math.Max(3.0, _settings.WatchdogTimeoutMs / 3000.0));
                        if (_dataState == DataState.ReceivedFirstDataFrame)
                        {
                            if (_frameRxTimer.SecondsElapsed > maxSend)
                            {
                                var txCmd = CommandType.StartData;
                                const double txThreshold = 2.0;

                                // StartData is resent at most every 2 s, and only while a config
                                // stream exists and is running.
                                if (EnoughTimeSince(txCmd, txThreshold) && _configStream != null && _configStream.Running)
                                {
                                    SendCommandToPmu(CommandType.StartData);
                                }
                            }
                        }

                        // A separate config stream is closed once data flows. The block above
                        // reopens it if config must be fetched again or data stops.
                        if (_configStream != null && _configStream != _dataStream)
                        {
                            if (_dataStream.Running && _dataState == DataState.ReceivedFirstDataFrame)
                            {
                                if (_configStream.Running)
                                {
                                    Log.Debug("Stopping config stream (it is not needed at this time)");
                                    _configStream.Stop();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and not rethrown, so the timer keeps firing; the
                    // finally block always releases the guard.
                    Log.Error(ex);
                }
                finally
                {
                    _transitionGuard.Release();
                }
            }
            else
            {
                // A concurrent pass is already running, so this trigger is dropped and the timer
                // covers the next attempt.
                Log.Debug("Unable to acquire transitionLock, skipping one iteration");
            }
        }

        private void ResetTimeSent(CommandType cmdType)
        {
            _timeLastRequestSent[cmdType] = TimeProvider.UtcNow;
        }

        /// <summary>
        /// A command that was never sent always passes; otherwise its last send must be more than
        /// threshold seconds ago.
        /// </summary>
        private bool EnoughTimeSince(CommandType commandType, double threshold = 0.5)
        {
            if (!_timeLastRequestSent.TryGetValue(commandType, out var previous))
                return true;

            return previous.SecondsElapsed() > threshold;
        }

        private string GetConfigInfo()
        {
            return $"Cfg1:{_receivedCfg1},Cfg2:{_receivedCfg2},Hdr:{_receivedHeader}";
        }

        /// <summary>
        /// IsActive is cleared first, so in-flight transitions, watchdog resets and data frames
        /// bail out while streams and the timer stop.
        /// </summary>
        public void Stop()
        {
            if (!IsActive)
                return;

            Log.Info("Stopping C37.118 port providers");

            IsActive = false;
            if (_stateManager != null) _stateManager.Stop();
            _dataStream.Stop();
            if (_configStream != null) _configStream.Stop();
            _stateTransitionTimer.Stop();
        }

        /// <summary>
        /// Volatile because it is read from timer, stream and caller threads without locks.
        /// </summary>
        private volatile bool _isActive = false;

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            private set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    Log.Debug("IsActive: " + _isActive);
                }
            }
        }

        private volatile bool _isConnected = false;

        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    Log.Debug("IsConnected: " + _isConnected);
                }
            }
        }

        /// <summary>
        /// Acts only while active and connected. Closing the data port fires DataStream_PortClosed,
        /// which marks the device disconnected; a shared stream is closed once.
        /// </summary>
        public void ClosePort()
        {
            if (!IsActive)
                return;
            if (!IsConnected)
                return;

            if (_dataStream != null && _dataStream.PortProxy != null)
                _dataStream.PortProxy.Close();

            if (_configStream != null && _configStream != _dataStream && _configStream.PortProxy != null)
                _configStream.PortProxy.Close();
        }

        public event Action<C37118InputChannelsManager> DeviceConnected;

        /// <summary>
        /// Raises DeviceConnected only while active and only on the change from disconnected to
        /// connected.
        /// </summary>
        protected void OnDeviceConnected()
        {
            if (!IsActive)
                return;

            if (!IsConnected)
            {
                IsConnected = true;
                DeviceConnected?.Invoke(this);
            }
        }

        public event Action<C37118InputChannelsManager> DeviceDisconnected;

        /// <summary>
        /// Unlike connect, this does not check IsActive, so a port closing after Stop still reports
        /// the disconnection once.
        /// </summary>
        protected void OnDeviceDisconnected()
        {
            if (IsConnected)
            {
                IsConnected = false;
                DeviceDisconnected?.Invoke(this);
            }
        }
    }
}
