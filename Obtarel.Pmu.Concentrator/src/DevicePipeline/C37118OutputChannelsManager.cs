/*
 * Turns real-time PMU measurement packets into outgoing C37.118 frames for one downstream PDC
 * connection, acting as the server on a data stream and an optional separate config stream. The
 * constructor reads the per-PMU mappings, rebuilds the stored configuration frame and opens the
 * streams. Incoming packets go through an asynchronous list consumer. Packets from several PMUs
 * are grouped by reported timestamp in a sorted queue until every expected PMU has reported or a
 * timeout passes. Each group is then expanded into up to one data frame per output rate slot.
 * Commands received on the streams switch transmission on or off and request config or header
 * frames. Queue changes, flushing and config replacement all run under one timed lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Conversion;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Obtarel.Pmu.Concentrator.C37_118;
using Obtarel.Pmu.Concentrator.C37_118.Consumers;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.UserRequests;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Remoting.UserCommands;
using Timestamp = Obtarel.Pmu.C37_118.Messages.Timestamp;
using CoordinateFormat = Obtarel.Pmu.C37_118.Messages.CoordinateFormat;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
   /// <summary>
   /// Implements the packet-list consumer used by its own asynchronous dispatcher, and the
   /// change-counter command consumer registered in the PDC's data store.
   /// </summary>
   internal class C37118OutputChannelsManager : IDisposable, IConsumer<IList<IRawPacket>>, IStoppable, IConsumer<ChangeCfgCounterUserCommand>
   {
      /// <summary>
      /// Instance logger, not static, so entries can be told apart per PDC connection.
      /// </summary>
      private readonly GuidLog Log = GuidLog.Create<C37118OutputChannelsManager>();
      private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(C37118OutputChannelsManager));

      private readonly IDataStoreFactoryInternal _dataStoreFactory;
      /// <summary>
      /// Taken from the connection's own PDC id, or from the client-wide id in settings when the
      /// connection has none; used as the id code of every frame sent.
      /// </summary>
      private readonly int _pdcId;
      private readonly Settings.C37118Settings _settings;
      private readonly Settings.PdcConnection _connSettings;
      private readonly IRepoFactory _repoFactory;
      
      /// <summary>
      /// Output frames per second. FlushSingle emits up to this many data frames per grouped
      /// second, and GetFrame resamples each PMU's packet to this count.
      /// </summary>
      private int _dataRate;
      
      private readonly IPortProvider _dataPortProvider;
      private readonly PmuStream _dataStream;
      private readonly IPortProvider _configPortProvider;
      /// <summary>
      /// Null when the connection has no config channel. It is the same object as _dataStream when
      /// both channels are configured equally, so code comparing the two must use reference checks
      /// to avoid doing things twice.
      /// </summary>
      private readonly PmuStream _configStream;


      /// <summary>
      /// Shared state from the PDC data store holding OutputConfig, the configuration frame last
      /// built; its change counters carry over into every later rebuild.
      /// </summary>
      private readonly C37118State _configState;
      private readonly C37118OutputConfigProvider _configFrameProvider;

      /// <summary>
      /// Status record for monitoring: connection flags, remote ports and the last sent and
      /// received frame per stream.
      /// </summary>
      private readonly IC37118OutputChannelStateInternal _commState;

      private readonly WatchdogTimer _watchdogTimer;

      private readonly AsyncListConsumer<IRawPacket> _packetDispatcher;

      private readonly FrameSerializer<ConfigurationFrame> _cfgFrameSerializer;
      private readonly FrameSerializer<ConfigurationFrame> _cfgDetailedFrameSerializer;
      private readonly FrameSerializer<DataFrame> _dataFrameSerializer;
      private readonly FrameSerializer<HeaderFrame> _headerFrameSerializer;

      /// <summary>
      /// One entry per mapped PMU, in the same order as the connection settings; that index is also
      /// the cell index in the config frame and the slot index in each MultiplePmuFrame.
      /// </summary>
      private readonly List<AlvedexSourceInfo> _pmus = new List<AlvedexSourceInfo>();

      private readonly TimedLock _queueLock;
      /// <summary>
      /// Pending timestamp groups keyed by reported ticks; the sorted order lets FlushQueue always
      /// release the oldest group first.
      /// </summary>
      private readonly SortedDictionary<long, MultiplePmuFrame> _frameQueue = new SortedDictionary<long, MultiplePmuFrame>();

      /// <summary>
      /// Set and cleared only by Enable/DisableRealTimeData commands; data frames are built only
      /// while it is true.
      /// </summary>
      private volatile bool _transmissionEnabled;
      /// <summary>
      /// Starts a day in the past so the first clock mismatch is warned about at once rather than
      /// after the 15-minute throttle.
      /// </summary>
      private DateTime _timeOfLastTimeMismatchWarning = TimeProvider.UtcNow.AddDays(-1);
      private bool _disposed;

      // For internal use only, this should be in paramtere object
      public C37118OutputChannelsManager(IRepoFactory repoFactory, Settings.C37118Settings settings, Settings.PdcConnection connSettings, SerializationOptions serializationOptions, IDataStoreFactoryInternal dataStoreFactory)
      {
         _repoFactory = repoFactory;
         _settings = settings;
         _connSettings = connSettings;
         // Settings.PdcConnection.PdcId is nullable; the fallback keeps every connection with a
         // usable id.
         _pdcId = connSettings.PdcId ?? settings.AlvedexPdcClientId;
         _dataStoreFactory = dataStoreFactory;

         _watchdogTimer = WatchdogTimer.UsingIntervalMs(settings.WatchdogTimeoutMs);
         _queueLock = new TimedLock("C37118OutputChannelsManagerPDC#" + _pdcId);

         _dataRate = _connSettings.DataRate;

         var dataStore = dataStoreFactory.CreateForPmuInternal(_pdcId);
         _commState = dataStore.GetOrCreateInstance<IC37118OutputChannelStateInternal>();
         _commState.ConnectionSettings = _connSettings;  
         
         // Reading OutputConfig from the data store before rebuilding it lets change counters
         // continue from the stored frame instead of restarting at zero.
         _configState = dataStore.GetOrCreateInstance<C37118State>();
         _configState.OutputConfig = CreateConfigurationFrame(_configState.OutputConfig);
         _configFrameProvider = new C37118OutputConfigProvider(_configState);

         // InitMappings must run before Attach, since Attach walks the list it fills.
         InitMappings();
         Attach();

         // Registers for counter-change commands so ConsumeItem(ChangeCfgCounterUserCommand) is
         // called for this PDC.
         dataStore.GetOrCreateInstance<IUserCommandDispatcherInternal>().AddConsumer<ChangeCfgCounterUserCommand>(this);    

         // The dispatcher calls back ConsumeItem(IList) with batches of packets, keeping packet
         // merging and sending off the producer's thread.
         _packetDispatcher = new AsyncListConsumer<IRawPacket>(this);

         _cfgFrameSerializer = new FrameSerializer<ConfigurationFrame>(new ConfigurationFrameSerializer());
         _cfgDetailedFrameSerializer = new FrameSerializer<ConfigurationFrame>(new ConfigurationDetailedFrameSerializer());
         _dataFrameSerializer = new FrameSerializer<DataFrame>(new DataFrameSerializer());
         _headerFrameSerializer = new FrameSerializer<HeaderFrame>(new HeaderFrameSerializer());

         _dataPortProvider = CreatePortProvider(connSettings.DataChannel);
         _dataStream = new PmuStream(PmuStream.PmuStreamType.Data, _dataPortProvider, _pdcId, _configFrameProvider, _settings, PmuStream.PmuStreamMode.PmuServer, serializationOptions, false, false);
         // Command frames parsed from the data stream are handled with this stream as the reply
         // target.
         _dataStream.CompositeParser.AddConsumer(DelegateConsumer.From<CommandFrame>(cmd => CommandReceived(_dataStream, cmd)));
         _dataStream.PortProxy.PortClosed += DataStream_PortClosed;
         _dataStream.NewPortAvailable += NewPortAvailable;

         // With no config channel, every command and config frame goes over the data stream; the
         // header frame calls this spontaneous mode.
         if(connSettings.ConfigChannel != null)
         {
            // Equal channel settings mean one shared port; a second provider on the same port
            // would be redundant, so both fields point to the data objects.
            if (connSettings.ConfigChannel.Equals(connSettings.DataChannel))
            {
               _configPortProvider = _dataPortProvider;
               _configStream = _dataStream;
            }
            else
            {
               _configPortProvider = CreatePortProvider(connSettings.ConfigChannel);
               _configStream = new PmuStream(PmuStream.PmuStreamType.Config, _configPortProvider, _pdcId, _configFrameProvider, _settings, PmuStream.PmuStreamMode.PmuServer, serializationOptions, false, false);
               _configStream.CompositeParser.AddConsumer(DelegateConsumer.From<CommandFrame>(cmd => CommandReceived(_configStream, cmd)));
               // Closing only the config port does not mark the PDC as disconnected; only the data
               // port does.
               _configStream.PortProxy.PortClosed += CfgStream_PortClosed;
               _configStream.NewPortAvailable += NewCfgPortAvailable;
            }
         }
         else
         {
            _configPortProvider = null;
            _configStream = null;
         }
      }

      /// <summary>
      /// Scans each mapped PMU's default frame rate and returns the largest, never below 1. For
      /// defaults 10, 50 and 25 it returns 50.
      /// </summary>
      private int GetMaxDataRate()
      {
         int dataRate = 1;
         foreach(var mapping in _connSettings.Pmus)
         {
            var store = _dataStoreFactory.CreateForPmuInternal(mapping.SourceId);
            var fpsState = store.GetOrCreateInstance<ICurrentSpeedState>();
            var pmuFps = fpsState.DefaultFps.Value;

            if(pmuFps > dataRate)
            {
               dataRate = pmuFps;
            }
         }

         return dataRate;
      }

      /// <summary>
      /// Builds one source-info entry per mapping, in settings order, pulling each PMU's context,
      /// statistics and transmitter from that PMU's data store.
      /// </summary>
      private void InitMappings()
      {
         // _pmus is created with the instance, so the check relies only on Count: a second call on
         // a filled list throws.
         if(_pmus != null && _pmus.Count > 0)
         {
            throw new InvalidOperationException("Cannot initialize pmu list twice");
         }

         for(int i = 0; i < _connSettings.Pmus.Count; i++)
         {
            var mapping = _connSettings.Pmus[i];

            var store = _dataStoreFactory.CreateForPmuInternal(mapping.SourceId);
            var pmuContext = store.GetOrCreateInstance<IPmuContext>();
            var pmuStats = store.GetOrCreateInstance<IPmuStatistics>();
            var source = store.GetOrCreateInstance<AlvedexToC37118Transmitter>();

            _pmus.Add(new AlvedexSourceInfo(pmuContext, pmuStats, source, mapping, _repoFactory));
         }
      }

      /// <summary>
      /// Called at construction, subscribes and attaches to all necessary objects.
      /// </summary>
      private void Attach()
      {
         if(_pmus == null)
         {
            throw new InvalidOperationException("Must call InitMappings before Attach");
         }
         if (_configState == null)
         {
            throw new InvalidOperationException("_configFrame cannot be null before Attach");
         }

         foreach(var pmu in _pmus)
         {
            // Registers this manager with each PMU's transmitter and subscribes the entry to
            // measurement-setup cache changes.
            pmu.Source.RegisterOutputChannel(this);
            pmu.Attach();      
         }
      }

      /// <summary>
      /// Reverse of Attach. Attach runs only from the constructor, so after Stop the sources stay
      /// detached even if Start is called again.
      /// </summary>
      private void Detach()
      {
         foreach(var pmu in _pmus)
         {
            pmu.Source.UnregisterOutputChannel(this);
            pmu.Detach();
         }
      }

      /// <summary>
      /// Builds a fresh CFG-2 frame from current PMU context and measurement setup, comparing each
      /// new cell with the cell at the same index in previous to carry or bump its change counter.
      /// The caller decides whether the result replaces OutputConfig.
      /// </summary>
      private ConfigurationFrame CreateConfigurationFrame(ConfigurationFrame previous)
      {
         var frame = new ConfigurationFrame(new VersionedFrameType(FrameType.ConfigurationFrame2, ProtocolVersion.Std), (ushort)_pdcId, Timestamp.UtcNow)
         {
            DataRate = _dataRate
         };

         var setupRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();

         // A null previous frame counts as having no cells, so every new cell is treated as
         // changed.
         var cells = previous?.ConfigurationCells ?? new List<ConfigurationFrameCell>();
         for(int i = 0; i < _connSettings.Pmus.Count; i++)
         {
            var mapping = _connSettings.Pmus[i];

            var store = _dataStoreFactory.CreateForPmuInternal(mapping.SourceId);
            var pmuContext = store.GetOrCreateInstance<IPmuContext>();

            var setup = setupRepo.GetLastMeasurementSetupForDevice(mapping.SourceId);

            var cell = new ConfigurationFrameCell();
            cell.Coordinates = GetGpsCoordinates(pmuContext.GpsLocation);
            cell.AnalogsDataFormat = ValueDataFormat.Float;
            cell.FreqDataFormat = ValueDataFormat.Float;
            cell.PhasorCoordinatesFormat = CoordinateFormat.Polar;
            cell.PhasorDataFormat = ValueDataFormat.Float;
            cell.ServiceClass = ServiceClass.Protection;
            cell.StationName = pmuContext.Name;
            cell.SourceId = mapping.TargetId;
            // Any grid frequency other than 50 is reported as 60 Hz.
            cell.NominalFrequency = pmuContext.GridFrequency == 50 ? GridFrequency.f50Hz : GridFrequency.f60Hz;
            cell.GlobalPmuId = CreateGlobalPmuId(mapping.TargetId);

            cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Voltage, PhasorComponentType.PhaseA));
            cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Voltage, PhasorComponentType.PhaseB));
            cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Voltage, PhasorComponentType.PhaseC));
            // WYE setups get a residual phasor after the three phases, giving 8 phasor channels;
            // otherwise 6. FlushSingle depends on this count to tell the two layouts apart.
            if(setup != null && setup.ConnectionType == ConnectionType.WYE)
            {
               cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Voltage, PhasorComponentType.Residual));
            }
            cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Current, PhasorComponentType.PhaseA));
            cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Current, PhasorComponentType.PhaseB));
            cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Current, PhasorComponentType.PhaseC));
            if(setup != null && setup.ConnectionType == ConnectionType.WYE)
            {
               cell.PhasorChannels.Add(GetPhasorChannelInfo(PhasorQuantityType.Current, PhasorComponentType.Residual));
            }

            // Cells are matched by position; a PMU added beyond the old cell count compares
            // against null and counts as changed.
            var pCell = cells.Count > i ? cells[i] : null;


            int counter = pCell?.ConfigurationChangeCounter ?? 0;
            if(!cell.ConfigurationSameAs(pCell))
            {
               // Example: a previous counter of 3 with a renamed station gives 4; an unchanged
               // cell keeps 3.
               counter++;
               Log.Debug("Cell ", i, " CHANGED, config counter was increased to ", counter);
            }
            else
            {
               Log.Debug("Cell ", i, " not changed, config counter remains ", counter);
            }

            cell.ConfigurationChangeCounter = counter;

            frame.ConfigurationCells.Add(cell);
            
         }

         return frame;
      }

      /// <summary>
      /// Derives a stable 16-byte id from the outward PMU id: 12 fixed ASCII bytes, then the id as
      /// a big-endian 32-bit value in bytes 12 to 15, then a position-dependent byte offset.
      /// </summary>
      private Guid CreateGlobalPmuId(int pmuId)
      {
         var idBytes = new byte[16];
         Array.Copy("pdc.example/".ToAsciiArray(), idBytes, 12);
         Endian.Big.CopyBytes((uint)pmuId, idBytes, 12);

         //-------- Make sure not the same as decoding part
         for(int pos = 0; pos < idBytes.Length; pos++)
         {
            // The offset grows by 7 per position and wraps modulo 256: position 0 adds 91,
            // position 15 adds 196, truncated to a byte.
            idBytes[pos] += (byte)((pos+13)*7);
         }

         return new Guid(idBytes);
      }

      private PhasorChannelInfo GetPhasorChannelInfo(PhasorQuantityType phasorQuantityType, PhasorComponentType phasorComponentType)
      {
         var pci = new PhasorChannelInfo()
         {
            Quantity = phasorQuantityType,
            Component = phasorComponentType,
            Name = ConfigurationFrameSerializer.GetPhasorChannelName(phasorQuantityType, phasorComponentType)
         };
         return pci;
      }

      /// <summary>
      /// An invalid location yields default coordinates rather than stale or partial ones.
      /// </summary>
      private GeoCoordinates GetGpsCoordinates(GpsLocation gpsLocation)
      {
         var coordinates = new GeoCoordinates();
         if(!gpsLocation.IsInvalid())
         {
            coordinates.Latitude = new decimal(gpsLocation.Latitude);
            coordinates.Longitude = new decimal(gpsLocation.Longitude);
         }
         return coordinates;
      }


      /// <summary>
      /// Handles a command frame from either stream and replies on the same stream. It records the
      /// command in the stream's status info and updates transmission state or sends the requested
      /// frame. It is also called directly by the counter-change handler to push a config frame.
      /// </summary>
      private void CommandReceived(PmuStream source, CommandFrame command)
      {
         Log.Info("Received command ", command.ToString(), " from ", source.Name, " ", FrameDumper.Dump(command));

         // Warns when the command timestamp differs from local time by more than 10 seconds, at
         // most once per 15 minutes, so a drifting PDC clock does not flood the log.
         if(Math.Abs((TimeProvider.UtcNow - command.Timestamp.ToDateTime()).TotalSeconds) > 10 && _timeOfLastTimeMismatchWarning.MinutesElapsed() > 15)
         {
            _timeOfLastTimeMismatchWarning = TimeProvider.UtcNow;
            Log.Warn("PDC time mismatch: Received command with timestamp {0}, but server time is {1}. ".FormatWith(command.Timestamp.ToString(), _timeOfLastTimeMismatchWarning));
         }

         // Status goes to the config record only when the command arrived on a separate config
         // stream; a shared stream has type Data.
         var streamInfo = source.Type == PmuStream.PmuStreamType.Config ? _commState.CfgStreamInfo : _commState.DataStreamInfo;
         streamInfo.Rx = command.ToString();
         streamInfo.RxTime = TimeProvider.UtcNow.Ticks;


         switch(command.CommandType)
         {
            case CommandType.EnableRealTimeData:
               _transmissionEnabled = true;
               break;
            case CommandType.DisableRealTimeData:
               _transmissionEnabled = false;
               break;
            case CommandType.SendCfgFrame1:
            {
               // Rebuilding from the stored frame lets counters rise for changed cells; the
               // rebuilt frame is then retyped for the requested configuration frame type.
               var toSend = CreateConfigurationFrame(_configState.OutputConfig);
               var cfgWithCorrectType = toSend.ToType(new VersionedFrameType(FrameType.ConfigurationFrame1, ProtocolVersion.Std));
               // Sending and replacing OutputConfig inside the queue lock keeps FlushSingle, which
               // runs under the same lock, from sending data frames between the config frame and
               // the state change.
               using(_queueLock.Acquire(Log, "SendConfigurationFrameType1"))
               {
                  this.Send(source, _cfgFrameSerializer.Serialize(cfgWithCorrectType, toSend));
                  _configState.OutputConfig = toSend;
               }
               streamInfo.Tx = cfgWithCorrectType.ToString();
               streamInfo.TxTime = TimeProvider.UtcNow.Ticks;

               Log.Info("Config frame 1 sent: ", FrameDumper.Dump(cfgWithCorrectType));
               break;
            }
            case CommandType.SendCfgFrame2:
            {
               var toSend = CreateConfigurationFrame(_configState.OutputConfig);
               var cfgWithCorrectType = toSend.ToType(new VersionedFrameType(FrameType.ConfigurationFrame2, ProtocolVersion.Std));
               using(_queueLock.Acquire(Log, "SendConfigurationFrameType2"))
               {
                  this.Send(source, _cfgFrameSerializer.Serialize(cfgWithCorrectType, toSend));
                  _configState.OutputConfig = toSend;
               }
               streamInfo.Tx = cfgWithCorrectType.ToString();
               streamInfo.TxTime = TimeProvider.UtcNow.Ticks;

               Log.Info("Config frame 2 sent: ", FrameDumper.Dump(cfgWithCorrectType));
               break;
            }
            case CommandType.SendCfgFrame3:
            {
               var toSend = CreateConfigurationFrame(_configState.OutputConfig);
               var cfgWithCorrectType = toSend.ToType(new VersionedFrameType(FrameType.ConfigurationFrame3, ProtocolVersion.IeeeC37_118));
               using(_queueLock.Acquire(Log, "SendConfigurationFrameType3"))
               {
                  // CFG-3 uses the detailed serializer and the IEEE C37.118 protocol version,
                  // unlike types 1 and 2.
                  this.Send(source, _cfgDetailedFrameSerializer.Serialize(cfgWithCorrectType, toSend));
                  _configState.OutputConfig = toSend;
               }
               streamInfo.Tx = cfgWithCorrectType.ToString();
               streamInfo.TxTime = TimeProvider.UtcNow.Ticks;

               Log.Info("Config frame 3 sent: ", FrameDumper.Dump(cfgWithCorrectType));
               break;
            }
            case CommandType.SendHeaderFrame:
            {
               var frame = CreateHeaderFrame();
               // The header frame is serialized against the stored config without taking the queue
               // lock, since no config state is changed.
               this.Send(source, _headerFrameSerializer.Serialize(frame, _configState.OutputConfig));
               streamInfo.Tx = frame.ToString();
               streamInfo.TxTime = TimeProvider.UtcNow.Ticks;


               Log.Info("Header frame sent: ", FrameDumper.Dump(frame));
               break;
            }
            case CommandType.ExtendedPacket:
               Log.Info("Extended data: ", Environment.NewLine, command.ExtendedData.DumpToFormattedHexString(16));
               break;
         }
      }

      /// <summary>
      /// Builds the free-text header: software version and host, PDC id, channel settings, then one
      /// line per downstream PMU with its name, firmware, supported-functions mask and serial
      /// number, plus location when valid.
      /// </summary>
      private HeaderFrame CreateHeaderFrame()
      {
         using(var pooled = StringBuilderPool.GetPooledObject(nameof(CreateHeaderFrame)))
         {
            var sb = pooled.Object;

            sb.Append("ALVEDEX PDC ");
            sb.Append(SvnInfo.FullVersion);
            sb.Append("/");
            sb.Append(Environment.MachineName);
            sb.AppendLine();

            sb.Append("ID: ");
            sb.AppendLine(_pdcId.ToString());

            sb.Append("Data channel: ");
            sb.AppendLine(_connSettings.DataChannel.ToStringSafe());
            sb.Append("Cfg channel: ");
            sb.AppendLine(_connSettings.ConfigChannel == null ? "none (Spontaneous mode)" : (_connSettings.ConfigChannel.ToStringSafe() + (_connSettings.ConfigChannel.Equals(_connSettings.DataChannel) ? " (same as data)" : "")));

            sb.AppendLine("Downstream PMUs: ");
            for(int i = 0; i < _connSettings.Pmus.Count; i++)
            {
               var mapping = _connSettings.Pmus[i];
               sb.Append(" - ");
               sb.Append(i+1);
               sb.Append(". PMU#");
               sb.Append(mapping.TargetId);

               // Shows the internal id only when the mapping renumbers the PMU.
               if(mapping.SourceId != mapping.TargetId)
               {
                  sb.Append(" (mapped from internal PMU#");
                  sb.Append(mapping.SourceId);
                  sb.Append(")");
               }

               var store = _dataStoreFactory.CreateForPmu(mapping.SourceId);
               var pmuContext = store.PmuContext;
               sb.Append(": \"");
               sb.Append(pmuContext.Name);
               sb.Append("\"");
               sb.Append(" v");
               sb.Append(pmuContext.FwVersion.ToString());
               // The functions mask is printed as four hex digits; a mask of 26 prints as [F001A].
               sb.AppendFormat("[F{0:X4}]", (int)pmuContext.Functions.SupportedFunctions);
               sb.Append(" SN:");
               sb.Append(pmuContext.SerialNumber.ToStringSafe());

               if(!pmuContext.GpsLocation.IsInvalid())
               {
                  sb.Append(" at ");
                  sb.Append(pmuContext.GpsLocation.ToLatLngString());
                  string address = pmuContext.GpsLocation.Address;
                  if(!address.IsNullOrEmpty())
                  {
                     sb.Append(" ");
                     // The address has diacritics removed and is reduced to ASCII, so it fits the
                     // header's plain text.
                     sb.Append(address.RemoveDiacritics().ToAsciiSanitizedString());
                  }
               }

               sb.AppendLine();
            }

            sb.AppendLine();
            sb.Append("Visit www.pdc.example for support information.");


            return new HeaderFrame((ushort)_pdcId, Timestamp.UtcNow, sb.ToString());
         }
      }

      /// <summary>
      /// Copies the serialized bytes into an array and writes them to the given stream.
      /// </summary>
      private void Send(PmuStream source, IIndexable<byte> indexable)
      {
         source.Send(indexable.ToArray());
      }

      /// <summary>
      /// Records the remote port on the data status record, then raises DeviceConnected if no
      /// connection was active.
      /// </summary>
      private void NewPortAvailable(PmuStream stream)
      {
         Log.Info("C37.118 ", stream.Name, "new output connection");
         _commState.DataStreamInfo.RemotePort = stream.PortName;
         OnPdcConnected();
      }

      private void NewCfgPortAvailable(PmuStream stream)
      {
         Log.Info("C37.118 ", stream.Name, "new output connection");
         _commState.CfgStreamInfo.RemotePort = stream.PortName;
         OnPdcConnected();
      }

      /// <summary>
      /// Only data-port closure raises DeviceDisconnected; this is the disconnect signal for the
      /// whole PDC connection.
      /// </summary>
      private void DataStream_PortClosed(IPort sender, EventArgs args)
      {
         Log.Warn("C37.118 data channel port closed");
         OnPdcDisconnected();
      }

      private void CfgStream_PortClosed(IPort sender, EventArgs args)
      {
         Log.Info("C37.118 cfg channel port closed");
      }

      private IPortProvider CreatePortProvider(Settings.PmuChannelConnection settings)
      {
         // Unfortunate decision to delegate port creation to a separate factory...
         // Since there is input checking that is required there.
         string portString = settings.IpPort.ToString();
         // The factory's TCP server takes a plain port number; its UDP server an address and port.
         if(settings.PortType == PortType.UdpServer)
         {
            // For example, an address setting followed by a colon and port 4712.
            portString = settings.IpAddressString + ":" + portString;
            // bad, also mirrors the format used in the factory only i dont want to depend on that format...
         }

         return PortProviderFactory.GetPortProvider(settings.PortType, portString, null);
      }

      public void Dispose()
      {
         Dispose(true);
      }

      /// <summary>
      /// The _disposed guard makes repeated Dispose calls do nothing after the first.
      /// </summary>
      private void Dispose(bool disposing)
      {
         if(!disposing || _disposed)
            return;
         _disposed = true;

         Stop();
         _watchdogTimer.Dispose();
      }


      #region IConsumer


      /// <summary>
      /// Adds the consumer to the data parser and, when the config stream is a separate object, to
      /// its parser too, so a shared stream gets it only once.
      /// </summary>
      public void AddConsumer<T>(IConsumer<T> consumer)
      {
         _dataStream.CompositeParser.AddConsumer(consumer);
         if((_configStream != null) && (_configStream != _dataStream))
         {
            _configStream.CompositeParser.AddConsumer(consumer);
         }
      }

      #endregion IConsumer

      /// <summary>
      /// Does nothing when already active. Sets IsActive before starting the dispatcher and
      /// streams, so packets arriving during startup are not dropped as inactive.
      /// </summary>
      public void Start()
      {
         if(IsActive)
         {
            Log.Info("C37.118 port providers are already running");
            return;
         }

         Log.Info("Starting C37118 channels");


         this.IsActive = true;

         _packetDispatcher.Start();

         _dataStream.Start();
         if((_configStream != null) && (_configStream != _dataStream))
         {
            _configStream.Start();
         }
      }


      /// <summary>
      /// Entry point for packets from the transmitters: only real-time packets are queued; the
      /// dispatcher later hands them over in batches.
      /// </summary>
      public void ConsumePacket(IRawPacket packet)
      {
         if(packet.IsRealTime() == false)
            return;
         _packetDispatcher.ConsumeItem(packet);
      }

      /// <summary>
      /// Any exception stops the rest of the batch and is only logged, so the dispatcher keeps
      /// running for later batches.
      /// </summary>
      public void ConsumeItem(IList<IRawPacket> packets)
      {
         try
         {
            foreach(var packet in packets)
            {
               PrepareForSending(packet);
            }
         }
         catch(Exception e)
         {
            Log.Error(e);
         }
      }

      /// <summary>
      /// Routes one packet: an invalid real-time timestamp is dropped, a single-PMU connection is
      /// flushed at once, otherwise the packet joins the queued group for its timestamp and the
      /// queue is flushed as far as groups are ready.
      /// </summary>
      private void PrepareForSending(IRawPacket packet)
      {
         Log.Debug("Processing: ", packet);
         if(packet.Timestamp.GpsStatus.IsInvalidRealTime())
         {
            Log.Error(packet.PmuId.GetPmuName(), "Real time but invalid packet timestamp, ignoring");
            return;
         }

         // With one PMU there is nothing to wait for, so no grouping or queue is used and
         // FlushSingle's last-sent check alone drops repeats and late packets.
         if(_pmus.Count == 1)
         {
            if(packet.Timestamp.GpsStatus.IsReliable())
            {
               // The reliable-lock time feeds GetSyncStatus, which grades sync quality by how long
               // ago this was.
               _pmus[0].LastTimeFullyLockedGps = packet.Timestamp.ReportedTimeUtc;
            }

            if(Log.IsDebugEnabled)
            {
               Log.Debug("Flushing single PMU packet (Timestamp: ", packet.Timestamp.ReportedTicks.ToDateTimeUtc().ToSortableUTCString(true), ", Received: ", packet.Timestamp.TimeReceived.ToDateTimeUtc().ToSortableUTCString(true));
            }
            using(_queueLock.Acquire(Log, "PrepareForSending.FlushSingle"))
            {
               this.FlushSingle(new MultiplePmuFrame(this, packet.Timestamp, packet));
            }
            return;
         }

         // Quick check without the lock: a timestamp at or before the last flushed frame can no
         // longer be sent.
         if(AlreadySent(packet.Timestamp.ReportedTicks))
         {
            if(IsActive && _transmissionEnabled)
            {
               Log.Info(packet.PmuId.GetPmuName(), "Received packet with timestamp ", packet.Timestamp.ReportedTimeUtc.ToSortableUTCString(), ", but c37.118 frame was already flushed");
            }
            return;
         }

         // Packets from PMUs not in this connection's mappings have no cell in the config frame
         // and are dropped.
         int idx = _pmus.IndexOf(p => p.PmuMapping.SourceId == packet.PmuId);
         if(idx < 0)
         {
            Log.Error(packet.PmuId.GetPmuName(), "Configuration does not contain a cell for this PMU (", packet.PmuId.ToString(), ")");
            return;
         }

         if(packet.Timestamp.GpsStatus.IsReliable())
         {
            _pmus[idx].LastTimeFullyLockedGps = packet.Timestamp.ReportedTimeUtc;
         }

         MultiplePmuFrame frame = null;

         using(_queueLock.Acquire(Log, "PrepareForSending.MergeAndFlush"))
         {
            Log.Debug("This is a multiple PMU frame, entered lock");

            // Checked again inside the lock, since another thread may have flushed this timestamp
            // after the first check.
            if(AlreadySent(packet.Timestamp.ReportedTicks))
            {
               Log.Info(packet.PmuId.GetPmuName(), "Received packet with timestamp ", packet.Timestamp.ReportedTimeUtc.ToSortableUTCString(), ", but c37.118 frame was already flushed");
               return;
            }

            var any = _frameQueue.TryGetValue(packet.Timestamp.ReportedTicks, out frame);
            if(!any)
            {
               Log.Debug("New MultiplePmuFrame created");
               // A new group gets one empty slot per mapped PMU, in _pmus order.
               frame = new MultiplePmuFrame(this, packet.Timestamp, _pmus.Count);
               _frameQueue[packet.Timestamp.ReportedTicks] = frame;
            }

            // A repeat packet for the same PMU and timestamp overwrites the earlier one.
            frame.Pmus[idx] = packet;

            FlushQueue(frame);
         }
      }

      /// <summary>
      /// Reported ticks of the newest flushed group; every packet at or before it is discarded as
      /// late.
      /// </summary>
      private long _lastSentTimestamp;

      /// <summary>
      /// Reads with a volatile read so the check outside the lock sees the value written by the
      /// flushing thread.
      /// </summary>
      private bool AlreadySent(long ticks)
      {
         var last = Volatile.Read(ref _lastSentTimestamp);
         return ticks <= last;
      }
      
     /// <summary>
     /// Flushes queued groups in timestamp order. When currentFrame is ready, every older group is
     /// flushed first, ready or not, so output never goes backwards. Then groups are flushed from
     /// the front for as long as each is ready. The caller in PrepareForSending already holds the
     /// lock, so this relies on it being reentrant.
     /// </summary>
     private void FlushQueue(MultiplePmuFrame currentFrame = null)
     {
       MultiplePmuFrame frame = null;
       using(_queueLock.Acquire(Log, "FlushQueue"))
       {
         if(currentFrame?.ShouldFlush == true)
         {
             // Stops at currentFrame without removing it; the following loop then flushes it,
             // since it is ready.
             while(_frameQueue.Count > 0 && (frame = _frameQueue.First().Value) != currentFrame)
               {
                  FlushSingle(frame);
                  _frameQueue.Remove(frame.Timestamp.ReportedTicks);
               }
         }

         while(_frameQueue.Count > 0 && (frame = _frameQueue.First().Value).ShouldFlush)
         {
            FlushSingle(frame);
            _frameQueue.Remove(frame.Timestamp.ReportedTicks);
         }
       }
     }

      /// <summary>
      /// Expands one timestamp group into data frames. It first advances the last-sent mark, and
      /// only then checks that the manager is active and transmission enabled. Groups that are
      /// skipped still count as sent, so later packets for them are dropped.
      /// </summary>
      private void FlushSingle(MultiplePmuFrame frame)
      {
         using(Profile.Step(nameof(FlushSingle)))
         {
            Log.Debug("Flushing ", frame);

            // The result equals this frame's ticks only when the mark was moved to them; anything
            // else means a group with equal or later ticks was already flushed.
            var result = InterlockedExt.ExchangeIfGreaterThan(ref _lastSentTimestamp, frame.Timestamp.ReportedTicks);
            if(result != frame.Timestamp.ReportedTicks)
            {
               if(IsActive && _transmissionEnabled)
               {
                  Log.Info("Tried flushing ", frame.Timestamp.ReportedTimeUtc.ToSortableUTCString(), ", but c37.118 frame was already flushed");
               }
               return;
            }

            if(!IsActive)
            {
               Log.Debug("Instance inactive, skipping");
               return;
            }

            if(!_transmissionEnabled)
            {
               Log.Debug("Transmission is disabled, skipping");
               return;
            }

            var cfg = _configFrameProvider.ConfigFrame;

            // Whole Unix seconds of the group; each rate slot below adds its own fraction of a
            // second.
            var utcSeconds = frame.Timestamp.ReportedTimeUtc.DateTimeUTCToUnixTimeNoMs();

            // One unreliable PMU in the group marks every present cell as lacking leap-second
            // info.
            DataFrameCellTimeQuality leapSecOverride = frame.Pmus.Any(p => p != null && !p.Timestamp.GpsStatus.IsReliable()) ? DataFrameCellTimeQuality.NoLeapSecondInfoFromTimeSource : DataFrameCellTimeQuality.LeapSecondInfoOk;

            int sentFrames = 0;
            int invalidCount = 0;

            // Holds each PMU's frame for the current slot; the same array is overwritten on every
            // slot.
            var frames = new IRawFrame[_pmus.Count]; // GC optim: pre-alloc and reuse within loop

            for(int i = 0; i < _dataRate; i++)
            {
               for(int pmuIdx = 0; pmuIdx < _pmus.Count; pmuIdx++)
               {
                  var src = frame.Pmus[pmuIdx];
                  frames[pmuIdx] = src != null ? GetFrame(src, i) : null;
               }

               // Slots with no frame from any PMU, for example the empty slots from upsampling,
               // are left out rather than sent as all-invalid frames.
               if(frames.All(rf => rf == null))
               {
                  continue;
               }

               TimeQualityInfo tqInfo = TimeQualityInfo.Synchronized;
               // The fraction is 1e9 divided by the rate, times the slot; at rate 50, slot 3 gives
               // 60,000,000.
               var timestamp = new Timestamp(utcSeconds, (uint)(1e9 / _dataRate * i), null, tqInfo);

               var cells = new List<DataFrameCell>();
               for(int pmuIdx = 0; pmuIdx < _pmus.Count; pmuIdx++)
               {
                  var pmuInfo = _pmus[pmuIdx];
                  var wPacket = frame.Pmus[pmuIdx];
                  var wFrame = frames[pmuIdx];
                  var cfgCell = cfg.ConfigurationCells[pmuIdx];

                  var cell = new DataFrameCell();

                  // The phasor layout comes from the cell count in the config frame (8 means WYE,
                  // 4 per quantity; otherwise 3 per quantity), so data cells always match the
                  // config that was sent.
                  var connType = cfgCell.PhasorChannels.Count == 8 ? ConnectionType.WYE : ConnectionType.DELTA;
                  var phasorCount = connType == ConnectionType.WYE ? 4 : 3;
                  var voltages = new MathExt.Vector[phasorCount];
                  var currents = new MathExt.Vector[phasorCount];
                  
                  double freq = double.NaN;
                  double dfreq = double.NaN;

                  if(wFrame == null)
                  {
                     // A PMU with no frame in this slot still gets a cell, marked invalid with NaN
                     // phasors, so cell positions line up with the config frame.
                     invalidCount++;

                     cell.GeneralStatus = DataFrameGeneralStatus.InvalidNotPhasorData;

                     for(int z = 0; z < voltages.Length; z++)
                     {
                        voltages[z] = new MathExt.Vector(double.NaN, double.NaN);
                     }
                     for(int z = 0; z < currents.Length; z++)
                        {
                           currents[z] = new MathExt.Vector(double.NaN, double.NaN);
                        }
                  }
                  else
                  {
                     cell.SyncStatus = GetSyncStatus(pmuInfo, wPacket);
                     cell.GeneralStatus = GetGeneralStatus(pmuInfo, wPacket);
                     cell.TimeQuality = leapSecOverride;
                     cell.TriggerReason = GetTriggerReason(wPacket);

                     if(cell.GeneralStatus != DataFrameGeneralStatus.DataNormal)
                     {
                        Log.Debug("[Pmu", pmuInfo.PmuContext.PmuId, "] Data cell status: ", cell.GeneralStatus.ToString());
                     }

                     // Missing frequency or ROCOF scalars are sent as NaN.
                     freq = wFrame.Scalars.Where(s => s.Quantity == QuantityType.f).Select(s => (double?)s.Value).FirstOrDefault() ?? double.NaN;
                     dfreq = wFrame.Scalars.Where(s => s.Quantity == QuantityType.rocof).Select(s => (double?)s.Value).FirstOrDefault() ?? double.NaN;

                     foreach(var voltage in wFrame.Vectors)
                     {
                        byte phaseNumber = voltage.PhaseNumber;
                        // Phase number 0 is the residual component: it goes to the fourth slot in
                        // WYE and is dropped in DELTA, where no slot exists for it.
                        if(phaseNumber == 0)
                        {
                           if(connType == ConnectionType.DELTA) // WYE sends 0-components
                              continue;
                           phaseNumber = 4;
                        }

                        if(voltage.Quantity == QuantityType.V)
                        {
                           // Phases 1 to 3 map to array slots 0 to 2. Any phasor that is not a
                           // voltage is stored as a current.
                           voltages[phaseNumber-1] = new MathExt.Vector((double)voltage.Real, (double)voltage.Imag);
                        }
                        else
                        {
                           currents[phaseNumber-1] = new MathExt.Vector((double)voltage.Real, (double)voltage.Imag);
                        }
                     }
                  }
               
                  // Voltages come first, then currents, in the same order as the config frame's
                  // channels.
                  for(int z = 0; z < voltages.Length; z++)
                  {
                     cell.Phasors.Add(voltages[z]);
                  }
                  for(int z = 0; z < currents.Length; z++)
                  {
                     cell.Phasors.Add(currents[z]);
                  }
                  cell.DFreq = new MathExt.Scalar("rocof", dfreq);
                  cell.Freq = new MathExt.Scalar("f", freq);

                  cells.Add(cell);
               }

               var df = new DataFrame((ushort)_pdcId, timestamp, cells);
               // Serialized against the config snapshot taken at the start of this flush, so all
               // frames of the group use one layout.
               Send(_dataStream, _dataFrameSerializer.Serialize(df, cfg));
               _commState.DataStreamInfo.Tx = df.ToString();
               _commState.DataStreamInfo.TxTime = TimeProvider.UtcNow.Ticks;

               sentFrames++;
            }

            Log.Debug("Configured data rate: ", _dataRate.ToString(), ", actual frames sent: ", sentFrames.ToString(), ", invalid frames sent: ", invalidCount.ToString());
         }
      }

      /// <summary>
      /// Maps local trigger events to C37.118 trigger reasons; when reporting is off or no event
      /// occurred, it returns Manual.
      /// </summary>
      private DataFrameTriggerReason GetTriggerReason(IRawPacket wPacket)
      {
         if(!_connSettings.ShouldReportLocalTriggers || wPacket.FrameEvents == LocalTriggerType.None)
            return DataFrameTriggerReason.Manual;

         LocalTriggerType event0 = wPacket.FrameEvents;

         switch(event0)
         {
            case LocalTriggerType.Timer:
               return DataFrameTriggerReason.Pmu12Reserved;
            case LocalTriggerType.Dynamic:
               return DataFrameTriggerReason.PmuRocofTrigger;
            default:
               return DataFrameTriggerReason.PmuCalculationTrigger;
         }
      }

      /// <summary>
      /// Resamples one PMU's packet to the output rate. Equal counts map one to one; a rate of 1 or
      /// less takes the first frame. Otherwise slot i takes packet frame i*numFrames/rate only if
      /// mapping that index back gives i again. With 25 packet frames and rate 50, slot 2 takes
      /// frame 1 and slot 1 gets null. With 50 frames and rate 25, slot 3 takes frame 6.
      /// </summary>
      private IRawFrame GetFrame(IRawPacket wPacket, int frameIdx)
      {
         int numFrames = wPacket.DataFrames.Length;
         if(numFrames == 0)
            return null;
         if(numFrames == _dataRate) // no up/downsampling required
         {
            return wPacket.DataFrames[frameIdx];
         }
         else if(_dataRate <= 1)
         {
            return wPacket.DataFrames[0];
         }
         else
         {
            var pktIdx = (frameIdx * numFrames) / _dataRate;
            var fidxCheck = pktIdx * _dataRate / numFrames;
            if(fidxCheck == frameIdx)  //---- validated:  OK
               return wPacket.DataFrames[pktIdx];
            else
               return null;
         }
      }


      /// <summary>
      /// Combines status flags: sync error for an unreliable timestamp, config-changed within the
      /// last minute, and data sorting when a local trigger is reported.
      /// </summary>
      private DataFrameGeneralStatus GetGeneralStatus(AlvedexSourceInfo pmuInfo, IRawPacket alvedexCell)
      {
         DataFrameGeneralStatus status = 0;

         if(!alvedexCell.Timestamp.GpsStatus.IsReliable())
         {
            status = status | DataFrameGeneralStatus.PmuSyncErrorStatus;
         }

         // Indicates whether a change to the PMU configuration has occurred in the preceding minute
         // 0 - No PMU change detected in the last minute
         // 1 - PMU change detected in the last minute
         if(pmuInfo.ConfigChangedLessThanAMinuteAgo)
         {
            status = status | DataFrameGeneralStatus.PmuConfigChanged;
         }

         if(_connSettings.ShouldReportLocalTriggers && alvedexCell.FrameEvents != LocalTriggerType.None)
         {
            status = status | DataFrameGeneralStatus.DataSortingType;
         }

         return status;
      }

      /// <summary>
      /// Gets the sync status based on how long the GPS receiver has not been fully locked.
      /// </summary>
      /// <param name="pmuInfo">The alvedex source.</param>
      /// <param name="alvedexCell">The packet.</param>
      /// <returns>The sync status of the data cell</returns>
      private DataFrameSyncStatus GetSyncStatus(AlvedexSourceInfo pmuInfo, IRawPacket alvedexCell)
      {
         if(alvedexCell.Timestamp.GpsStatus.IsReliable())
         {
            return DataFrameSyncStatus.Locked;
         }

         // Seconds since the last reliable lock. Under 10 still counts as locked, under 100 as
         // below 1 ms, under 1000 as below 10 ms, else PMU error; 45 seconds gives
         // BadAccuracy_LessThan1ms.
         double secondsMissingGps = pmuInfo.LastTimeFullyLockedGps.SecondsElapsed();
         if(secondsMissingGps < 10)
         {
            return DataFrameSyncStatus.Locked;
         }
         else if(secondsMissingGps < 100)
         {
            return DataFrameSyncStatus.BadAccuracy_LessThan1ms;
         }
         else if(secondsMissingGps < 1000)
         {
            return DataFrameSyncStatus.BadAccuracy_LessThan10ms;
         }
         else
         {
            return DataFrameSyncStatus.PmuInError;
         }
      }

      /// <summary>
      /// Does nothing when inactive. Clears IsActive first, so flushes that are in flight skip
      /// sending, then detaches the sources and stops the dispatcher and streams.
      /// </summary>
      public void Stop()
      {
         if(!this.IsActive)
            return;

         Log.Info("Stopping C37.118 port providers");

         this.IsActive = false;

         Detach();

         _packetDispatcher.Stop();

         _dataStream.Stop();
         if(_configStream != null)
            _configStream.Stop();
      }

      public bool IsActive { get; private set; }
      #region DeviceConnected

      public event Action<C37118OutputChannelsManager> DeviceConnected;

      /// <summary>
      /// Raises DeviceConnected only on the change from disconnected, so a second port becoming
      /// available does not raise it again.
      /// </summary>
      protected void OnPdcConnected()
      {
         if(!_connected)
         {
            Log.Info("PDC Connected to ", _dataStream);
            _connected = true;
            _commState.Connected = true;
            _commState.TimeLastConnected = TimeProvider.UtcNow.Ticks;
            DeviceConnected?.Invoke(this);
         }
      }
      #endregion

      #region DeviceDisconnected

      public event Action<C37118OutputChannelsManager> DeviceDisconnected;
      private volatile bool _connected;
      /// <summary>
      /// Raises DeviceDisconnected before clearing the flag and updating the status record.
      /// </summary>
      protected void OnPdcDisconnected()
      {
         if(_connected)
         {
            DeviceDisconnected?.Invoke(this);

            _connected = false;
            _commState.Connected = false;
            _commState.TimeLastDisconnected = TimeProvider.UtcNow.Ticks;
         }
      }
         #endregion



      /// <summary>
      /// Holds an arroy of packets from each PMU matching a certain timestamp. Will be flushed only if all PMUs in the C37.118 frame match the timestamp
      /// or if the timeout is exceeded.
      /// </summary>
      private class MultiplePmuFrame
      {
         /// <summary>
         /// Used to read the parent's PMU list and concentration settings when deciding whether to
         /// flush.
         /// </summary>
         private readonly C37118OutputChannelsManager _parent;

         private readonly Obtarel.Pmu.Entities.Timestamp _timestamp;
         private readonly IRawPacket[] _pmus;

         public MultiplePmuFrame(C37118OutputChannelsManager parent, Obtarel.Pmu.Entities.Timestamp timestamp, int numPmus)
         {
            _parent = parent;
            _timestamp = timestamp;
            _pmus = new IRawPacket[numPmus];
         }

         /// <summary>
         /// Single-PMU form used by the direct flush path, with the packet already in slot 0.
         /// </summary>
         public MultiplePmuFrame(C37118OutputChannelsManager parent, Obtarel.Pmu.Entities.Timestamp timestamp, IRawPacket packet)
         {
            _parent = parent;
            _timestamp = timestamp;
            _pmus = new IRawPacket[1];
            _pmus[0] = packet;
         }

         public Obtarel.Pmu.Entities.Timestamp Timestamp => _timestamp;

         public IRawPacket[] Pmus => _pmus;

        /// <summary>
        /// Check if something timed out and this should be flushed 
        /// </summary>
         public bool ShouldFlush
         {
            // Ready when every missing slot belongs to a PMU that is offline or silent for at
            // least twice the concentration timeout. Failing that, it is ready when any present
            // packet's reference time is older than the timeout. With a 2 s timeout, a missing
            // online PMU heard from 3 s ago makes it wait, until a present packet is more than 2 s
            // old.
            get
            {
               bool all = true;
               for(int i = 0; i < _pmus.Length; i++)
               {
                  if(_pmus[i] == null && _parent._pmus[i].PmuContext.IsOnline() && (_parent._pmus[i].PmuStats.TimeLastNewItemReceived.SecondsElapsed() < (_parent._connSettings.FrameConcentrationTimeoutSeconds*2)))
                  {
                     all = false;
                     break;
                  }
               }

               if(!all)
               {
                  for(int i = 0; i < _pmus.Length; i++)
                  {
                     IRawPacket pkt = _pmus[i];
                     if(pkt != null)
                     {
                        // The reference is either the phasor's own timestamp or its arrival time,
                        // as the connection settings choose.
                        var referenceTicks = _parent._connSettings.ReferenceTime == ConcentrationReferenceTime.PhasorTimestamp ? pkt.Timestamp.ReportedTicks : pkt.Timestamp.TimeReceived;
                        
                        if(referenceTicks.ToDateTimeUtc().SecondsElapsed() > _parent._connSettings.FrameConcentrationTimeoutSeconds)
                        {
                           all = true;
                           break;
                        }
                     }
                  }
               }

               return all;
            }
         }
         public override string ToString()
         {
             using(var pooled = StringBuilderPool.GetPooledObject1k(nameof(MultiplePmuFrame) + ".ToString"))
             {
               var sb = pooled.Object;
               sb.Append("MultiplePmuFrame Time:");
               sb.Append(this.Timestamp.ReportedTimeUtc.ToSortableUTCString(false));
               sb.Append(", PMUs:");

               for(int i = 0; i < _parent._pmus.Count; i++)
               {
                  var srcId = _parent._pmus[i].PmuMapping.SourceId;
                  var targetId = _parent._pmus[i].PmuMapping.TargetId;
                  sb.Append("#");
                  sb.Append(srcId);
                  if(targetId != srcId)
                  {
                     sb.Append("->#");
                     sb.Append(targetId);
                  }
                  sb.Append("[");
                  var item = _pmus[i];
                  if(item == null)
                  {
                     sb.Append("---");
                  }
                  else
                  {
                     sb.Append(item.Timestamp.GpsStatus.IsReliable() ? "OK" : "no sync");
                  }
                  sb.Append("], ");
               }
               // Removes the trailing separator left by the last PMU entry.
               if(sb.EndsWith(", "))
               {
                  sb.Length -= 2;
               }
               return sb.ToString();
             }
         }
      }

      /// <summary>
      /// Sets every cell's change counter to the requested value when the first cell's counter
      /// differs, and can then send a CFG-2 frame as if the PDC had asked for one. With no cells it
      /// only logs.
      /// </summary>
      public void ConsumeItem(ChangeCfgCounterUserCommand userCmd)
      {
         if(_configState.OutputConfig.ConfigurationCells.Count == 0)
         {
            Log.Info("Counter change requested, but there are no cells in output config");
            return;
         }

         if(_configState.OutputConfig.ConfigurationCells[0].ConfigurationChangeCounter != userCmd.TargetCfgCounter)
         {
            // The rebuild may first bump counters of changed cells; the loop then overwrites them
            // all with the requested value.
            var cfg = this.CreateConfigurationFrame(_configState.OutputConfig);
            foreach(var cell in cfg.ConfigurationCells)
            {
               cell.ConfigurationChangeCounter = userCmd.TargetCfgCounter;
            }
            _configState.OutputConfig = cfg;
         }

         if(userCmd.AutoSendConfig)
         {
            // Prefers the config stream and falls back to the data stream when there is none.
            var stream = _configStream ?? _dataStream;

            CommandReceived(stream, new CommandFrame(1, Timestamp.UtcNow, CommandType.SendCfgFrame2, null, null));
         }
      }

      #region PROPERTIES

      public int PdcId => _pdcId;

      public Settings.PdcConnection ConnectionSettings => _connSettings;

      #endregion PROPERTIES


      #region Nested

      private class AlvedexSourceInfo
      {
         private readonly int _pmuId;
         private readonly Settings.PmuMapping _pmuMapping;
         private readonly IPmuContext _pmuContext;
         private readonly IPmuStatistics _pmuStats;
         public Settings.PmuMapping PmuMapping => _pmuMapping;

         public IPmuContext PmuContext => _pmuContext;
         public IPmuStatistics PmuStats => _pmuStats;

         /// <summary>
         /// Set from reliable packets and used by GetSyncStatus; it starts a day back, so a PMU
         /// never locked since start reports PmuInError.
         /// </summary>
         public DateTime LastTimeFullyLockedGps { get; set; }

         private DateTime _lastTimeConfigChanged = DateTime.Today;

         private ConnectionType _previousConnType;
         private string _previousStationName;

         private volatile bool _measSetupChanged;

         /// <summary>
         /// This getter has side effects. A changed or first-seen station name, or a setup-change
         /// flag set by SetupCacheInvalidated, resets the change time to now. Because the name
         /// starts null, the first read always counts as a change, so the first minute reports a
         /// config change.
         /// </summary>
         public bool ConfigChangedLessThanAMinuteAgo
         {
            get
            {
               if(_previousStationName == null || _previousStationName != _pmuContext.Name)
               {
                  _lastTimeConfigChanged = TimeProvider.UtcNow;
               }
               _previousStationName = _pmuContext.Name;

               if(_measSetupChanged)
               {
                  _lastTimeConfigChanged = TimeProvider.UtcNow;
                  _measSetupChanged = false;
               }
               
               return _lastTimeConfigChanged.MinutesElapsed() <= 1;
            }
         }

         private readonly AlvedexToC37118Transmitter _source;
         public AlvedexToC37118Transmitter Source => _source;
         private readonly ICachedMeasurementSetupRepo _setupRepo;
         public IRawPacket _currentPacket { get; set; }

         public AlvedexSourceInfo(IPmuContext ctx, IPmuStatistics pmuStats, AlvedexToC37118Transmitter source, Settings.PmuMapping pmuMapping, IRepoFactory repoFactory)
         {
            _pmuContext = ctx;
            _pmuId = _pmuContext.PmuId;

            _pmuMapping = pmuMapping;
            _pmuStats = pmuStats;
            _source = source;
            
            _setupRepo = repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();

            _previousConnType = _setupRepo.GetLastMeasurementSetupForDevice(_pmuId).Coalesce(setup => setup.ConnectionType);
            LastTimeFullyLockedGps = TimeProvider.UtcNow.AddDays(-1);
         }

         public void Attach()
         {
             _setupRepo.DeviceCacheInvalidated += SetupCacheInvalidated;
         }

         /// <summary>
         /// Handles cache invalidation for this PMU only. A missing setup counts as WYE, and a
         /// change in connection type sets the flag the config-change check reads next.
         /// </summary>
         private void SetupCacheInvalidated(int pmuId)
         {
            if(pmuId != _pmuId)
            {
               return;
            }

            var setup = _setupRepo.GetLastMeasurementSetupForDevice(pmuId);
            var connType = setup?.ConnectionType ?? ConnectionType.WYE;
            if(connType != _previousConnType)
            {
               _measSetupChanged = true;
               _previousConnType = connType;
            }
         }

         public void Detach()
         {
            _setupRepo.DeviceCacheInvalidated -= SetupCacheInvalidated;
         }
      }
      #endregion
   }
}
