/*
 * Builds and runs the C37.118 device side of the concentrator: one input channel manager per PMU,
 * read from the database link settings, and groups of output channel managers per PDC, read from
 * settings. The constructor only creates these managers; Start then brings them up. When an input
 * reports a connected device, a per-PMU processing pipeline is built from that PMU's data store
 * and announced through NewPipelineCreated. Init, Start and Stop calls share one lock, and a
 * closing flag makes any Init or Start after Stop return without doing anything.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Obtarel.Pmu.Concentrator.C37_118;
using Obtarel.Pmu.Concentrator.C37_118.Consumers;
using Obtarel.Pmu.Concentrator.CSockets;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.PacketTracking.Consumers;
using Obtarel.Pmu.Concentrator.Persistence;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.UserRequests;
using Obtarel.Pmu.Concentrator.Waveforms.Consumers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.CSockets;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using PBCommPortType = Obtarel.Pmu.Remoting.CSockets.PBCommPortType;
using PBDevType = Obtarel.Pmu.Remoting.CSockets.PBDevType;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
	public class C37118PipelineFactory : IPipelineFactory, IDisposable
	{
		private readonly IRepoFactory _repoFactory;
		private readonly IDataStoreFactoryInternal _pmuDataStore;
		private readonly AsyncDataPersister _asyncDataPersister;
		private readonly Settings _settings;
		/// <summary>
		/// Keyed by PMU id; DeviceConnected is subscribed in StartInputs and unsubscribed in
		/// StopInputs.
		/// </summary>
		private readonly ConcurrentDictionary<int, C37118InputChannelsManager> _c37118Inputs = new ConcurrentDictionary<int, C37118InputChannelsManager>();
		/// <summary>
		/// Keyed by PDC id, with one manager per configured connection to that PDC.
		/// </summary>
		private readonly ConcurrentDictionary<int, List<C37118OutputChannelsManager>> _c37118Outputs = new ConcurrentDictionary<int, List<C37118OutputChannelsManager>>();
		private static readonly ILog Log = LogManager.GetLogger(typeof(C37118PipelineFactory));
		/// <summary>
		/// Volatile so that StartInputs and StartOutputs can check it before taking the lock and
		/// still see a Stop made on another thread.
		/// </summary>
		private volatile bool _closing;
		/// <summary>
		/// Guards rebuilding, starting and stopping of both collections. Monitor locks are
		/// reentrant, so Stop can call StopInputs and StopOutputs while it already holds this lock.
		/// </summary>
		private readonly object _initLock = new object();
		
		public C37118PipelineFactory(IRepoFactory repoFactory, IDataStoreFactory pmuDataStore, AsyncDataPersister persister, Settings settings = null)
		{
			Log.Info("C37.118 pipeline factory init started");
			repoFactory.ThrowIfNull("repoFactory");
			pmuDataStore.ThrowIfNull("pmuDataStore");
			persister.ThrowIfNull("persister");
			_repoFactory = repoFactory;
			// The cast throws if the given factory does not also implement
			// IDataStoreFactoryInternal.
			_pmuDataStore = (IDataStoreFactoryInternal)pmuDataStore;
			_asyncDataPersister = persister;
			_settings = settings ?? SettingsHelper<Settings>.Current;
			// The managers are only created here; nothing connects until Start is called.
			InitInputs();
			InitOutputs();
			Log.Info("C37.118 pipeline factory init done");
		}

		public void InitOutputs()
		{
			lock (_initLock)
			{
				// Existing outputs are stopped and cleared first, so calling this again rebuilds
				// the set from the current settings.
				StopOutputs();
				if (_closing) return;
				var connections = _settings.C37118.PdcConnections.ToList();
				// Connections with the same PdcId go into one list; for example, two entries for
				// PDC 3 give one key 3 holding two managers.
				_c37118Outputs.AddRange(connections
					.Select(c => new C37118OutputChannelsManager(_repoFactory, _settings.C37118, c, null, _pmuDataStore))
					.GroupBy(c => c.PdcId),
					c => c.Key, c => c.ToList());
			}
		}

		public void InitInputs()
		{
			lock (_initLock)
			{
				// As with outputs, a second call stops the old managers and drops their
				// DeviceConnected handlers before building new ones.
				StopInputs();
				if (_closing) return;
				var connections = GetPmuConnectionsFromDb(_repoFactory);
				_c37118Inputs.AddRange(connections.Select(c => CreateInputChannelMgr(c)), c => c.PmuId);
			}
		}

		private List<Settings.PmuConnection> GetPmuConnectionsFromDb(IRepoFactory repoFactory)
		{
			var connections = new List<Settings.PmuConnection>();
			var pbSettingsFactory = new PBSettingsFactory(repoFactory);
			PBSettings pbSettings = pbSettingsFactory.CreatePBSetting();
			using (var session = repoFactory.OpenSession())
			{
				foreach (PBLinkSettings link in pbSettings.Links)
				{
					// Single throws unless the link has exactly one configuration stream, so a
					// link without one stops the whole input init.
					var cmdStream = link.Streams.Single(s => s.StreamType == PBPmuStreamType.ConfigurationCommunicationPipe);
					// A link without a separate data stream sends data over the configuration
					// stream's endpoint.
					var dataStream = link.Streams.FirstOrDefault(s => s.StreamType == PBPmuStreamType.DataCommunicationPipe) ?? cmdStream;
					var connection = new Settings.PmuConnection
					{
						ParentConfig = link.ParentLinkConfig,
						PmuId = (int)link.SourceId,
						ConfigChannel = new Settings.PmuChannelConnection
						{
							IpAddress = new IPAddress(Endian.Little.GetBytes(cmdStream.PdcLink[0].IpAddress)),
							IpPort = (int)cmdStream.PdcLink[0].Port,
							PortType = GetPortTypeFromPBSettings(cmdStream.PdcLink[0].Type)

						},
						DataChannel = new Settings.PmuChannelConnection
						{
							IpAddress = new IPAddress(Endian.Little.GetBytes(dataStream.PdcLink[0].IpAddress)),
							IpPort = (int)dataStream.PdcLink[0].Port,
							PortType = GetPortTypeFromPBSettings(dataStream.PdcLink[0].Type)
						},
						PacketsContainTimestampWrapper = true,
						HeaderFrameNotNeeded = link.DeviceType == PBDevType.LogicalPmu,
					};

					connection.ChannelMappings.AddRange(repoFactory.GetRepo<IChannelMappingRepo>(session).GetMappingsForPmu((int)link.SourceId));
					
					// TargetPmuId is left unset when the two ids match.
					if (link.AlvedexId != link.SourceId)
					{
						connection.TargetPmuId = (int)link.AlvedexId;
					}
					connections.Add(connection);
				}
			}

			return connections;
		}

		/// <summary>
		/// Any port type other than the four TCP/UDP client/server values throws ArgumentException.
		/// </summary>
		private Obtarel.Connections.Ports.PortType GetPortTypeFromPBSettings(Obtarel.Pmu.Remoting.CSockets.PBCommPortType type)
		{
			switch (type)
			{
				case PBCommPortType.TcpServer:
					return Obtarel.Connections.Ports.PortType.TcpServer;
				case PBCommPortType.TcpClient:
					return Obtarel.Connections.Ports.PortType.TcpClient;
				case PBCommPortType.UdpServer:
					return Obtarel.Connections.Ports.PortType.UdpServer;
				case PBCommPortType.UdpClient:
					return Obtarel.Connections.Ports.PortType.UdpClient;
				default:
					throw new ArgumentException(string.Format("Unknown port type: {0}", type), "type");
			}
		}

		private C37118InputChannelsManager CreateInputChannelMgr(Settings.PmuConnection c)
		{
			var pmuLog = new PmuLog(c.PmuId, Log);
			pmuLog.Info("Creating input channel mgr started");
			IDataStoreInternal pmuContextInternal = _pmuDataStore.CreateForPmuInternal(c.PmuId);
			C37118State c37118State = pmuContextInternal.GetOrCreateInstance<C37118State>();
			C37118InputChannelsManager cim = new C37118InputChannelsManager(pmuContextInternal.GetOrCreateInstance<IPmuContextInternal>(), _settings.C37118, c,
				CreateSerializationOptions(c), c37118State);
			// The last stored frame rate is cached so that each configuration frame does not cause
			// a repository write.
			byte previousDatarate = (byte)_repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>().GetOrCreatePmuDeviceByNetworkId(c.PmuId).Fps;
			cim.AddConsumer(DelegateConsumer.From<ConfigurationFrame>(item =>
			{
				// A rate below 1, such as 0, is stored as 1.
				byte dataRate = (byte)(item.DataRate < 1 ? 1 : item.DataRate);
				if (previousDatarate != dataRate)
				{
					var repo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
					// The device is read again before updating, so if the stored Fps already
					// matches the new rate, only the cache is refreshed.
					PmuDevice d = repo.GetOrCreatePmuDeviceByNetworkId(c.PmuId);
					previousDatarate = (byte)d.Fps;
					if (previousDatarate != dataRate)
					{
						repo.UpdatePmuProperties((int)item.SourceId, p => p.Fps = dataRate);
						previousDatarate = (byte)d.Fps;
					}
				}
			}));
			pmuLog.Info("Creating input channel mgr finished");
			return cim;
		}

		private SerializationOptions CreateSerializationOptions(Settings.PmuConnection c)
		{
			var so = new SerializationOptions();
			// Null indices are skipped. Voltage and current indices fill the same map, so if both
			// use one index, the current entry written later wins. For example, UposChannelIndex 2
			// gives mapping[2] = Positive.
			Action<int?, PhasorComponentType> fillPhasorComponentId = (idx, type) =>
			{
				if (idx != null)
					so.PhasorComponentMapping[idx.Value] = type;
			};
			fillPhasorComponentId(c.ParentConfig.UposChannelIndex, PhasorComponentType.Positive);
			fillPhasorComponentId(c.ParentConfig.UnegChannelIndex, PhasorComponentType.Negative);
			fillPhasorComponentId(c.ParentConfig.UzeroChannelIndex, PhasorComponentType.Zero);
			fillPhasorComponentId(c.ParentConfig.U1channelIndex, PhasorComponentType.Phase1);
			fillPhasorComponentId(c.ParentConfig.U2channelIndex, PhasorComponentType.Phase2);
			fillPhasorComponentId(c.ParentConfig.U3channelIndex, PhasorComponentType.Phase3);

			fillPhasorComponentId(c.ParentConfig.IposChannelIndex, PhasorComponentType.Positive);
			fillPhasorComponentId(c.ParentConfig.InegChannelIndex, PhasorComponentType.Negative);
			fillPhasorComponentId(c.ParentConfig.IzeroChannelIndex, PhasorComponentType.Zero);
			fillPhasorComponentId(c.ParentConfig.I1channelIndex, PhasorComponentType.Phase1);
			fillPhasorComponentId(c.ParentConfig.I2channelIndex, PhasorComponentType.Phase2);
			fillPhasorComponentId(c.ParentConfig.I3channelIndex, PhasorComponentType.Phase3);

			return so;
		}

		public void Start()
		{
			Log.Info("Starting c37.118 factory...");
			StartInputs();
			StartOutputs();
			Log.Info("c37.118 factory started");
		}

		/// <summary>
		/// Each output starts on a thread-pool thread, so this returns without waiting for any
		/// connection to come up.
		/// </summary>
		public void StartOutputs()
		{
			if (_closing) return;
			lock (_initLock)
			{
				if (_closing) return;
				Log.Info("Starting c37.118 outputs...");
				foreach (var c in _c37118Outputs.SelectMany(c => c.Value))
				{
					ThreadPool.QueueUserWorkItem(s =>
					{
						c.Start();
					});
				}
			}
		}

		public void StartInputs()
		{
			if (_closing) return;
			lock (_initLock)
			{
				if (_closing) return;
				// Handlers are attached before Start so that a device connecting during start-up
				// still raises DeviceConnected.
				foreach (var pmuInput in _c37118Inputs)
				{
					pmuInput.Value.DeviceConnected += InputChannel_DeviceConnected;
				}
				Log.Info("Starting c37.118 inputs...");
				// Parallel.ForEach blocks until every input's Start has returned, and the lock is
				// held the whole time.
				Parallel.ForEach(_c37118Inputs, i =>
				{
					i.Value.Start();
				});
			}
		}

		/// <summary>
		/// May run on an input manager's thread; each connection gets a new pipeline, which
		/// subscribers receive through NewPipelineCreated.
		/// </summary>
		private void InputChannel_DeviceConnected(DevicePipeline.C37118InputChannelsManager inputChannelsMgr)
		{
			var p = CreatePipeline(inputChannelsMgr);
			OnNewPipelineCreated(p);
		}

		private void StopOutputs()
		{
			lock (_initLock)
			{
				foreach (var c in _c37118Outputs.SelectMany(c => c.Value))
				{
					c.Stop();
				}
				_c37118Outputs.Clear();
			}
		}

		public void StopInputs()
		{
			lock (_initLock)
			{
				foreach (var pmuInput in _c37118Inputs)
				{
					pmuInput.Value.Stop();
				}
				foreach (var pmuInput in _c37118Inputs)
				{
					pmuInput.Value.DeviceConnected -= InputChannel_DeviceConnected;
				}
				_c37118Inputs.Clear();
			}
		}
		
		public void Stop()
		{
			// Set before taking the lock, so any Init or Start waiting on the lock sees it and
			// returns without restarting anything.
			_closing = true;
			lock (_initLock)
			{
				StopInputs();
				StopOutputs();
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Only the disposing path stops the channels; nothing is done when called with false.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposing) return;
			Stop();
		}

		private Pipeline CreatePipeline(C37118InputChannelsManager inputChannelsMgr)
		{
			int pmuId = inputChannelsMgr.PmuId;
			// Uses the same per-PMU store as CreateInputChannelMgr, so C37118State and the PMU
			// context are the instances the input manager already holds.
			IDataStoreInternal pmuContext = _pmuDataStore.CreateForPmu(pmuId) as IDataStoreInternal;
			IPmuContextInternal pmuContextInternal = pmuContext.GetOrCreateInstance<IPmuContextInternal>();
			C37118State c37118State = pmuContext.GetOrCreateInstance<C37118State>();
			IUserCommandDispatcherInternal commandDispatcherInternal = pmuContext.GetOrCreateInstance<IUserCommandDispatcherInternal>();
			var c37118ContextMgr = new C37118ContextManager(pmuContextInternal, _repoFactory, _pmuDataStore);
			var dataPersister = DelegateConsumer.From<List<IRawPacket>>(s =>
				_asyncDataPersister.SaveOrUpdate(s.Select(MeasurementPacketCreator.Convert).ToList()));
			IPmuStatisticsInternal pmuStatisticsInternal = pmuContext.GetOrCreateInstance<IPmuStatisticsInternal>();
			ICommStatusInternal commStatusInternal = pmuContext.GetOrCreateInstance<ICommStatusInternal>();
			IPacketInfoMapInternal packetInfoMapInternal = pmuContext.GetOrCreateInstance<IPacketInfoMapInternal>();
			var alvedexConsumer = pmuContext.GetOrCreateInstance<AlvedexToC37118Transmitter>();
			var singleFrameProcessor = new PacketProcessor(pmuId, _repoFactory);
			// Each raw packet is passed through a PacketProcessor for this PMU, keeping the list
			// order.
			Func<List<IRawPacket>, List<IRawPacket>> packetsConverter = (packets) => packets.Select(singleFrameProcessor.Process).ToList();

			// C37118 -> Packets
			var packetsToC37118Converter = new C37118ToAlvedexFrameConverter(pmuId, c37118State, inputChannelsMgr.ConnectionSettings, true);
			// Chains two steps: a DataFrame is first turned into raw packets by
			// packetsToC37118Converter, then each packet goes through packetsConverter.
			var converter = DelegateConverter.Create<DataFrame, List<IRawPacket>, List<IRawPacket>>(packetsToC37118Converter, packetsConverter, true);

			var pmuStatusMonitor = new PmuStatusMonitor(pmuContextInternal, pmuStatisticsInternal, commStatusInternal, DummyPacketMonitor.Instance, DummyExportRequestManager.Instance, DummyWaveformDownloader.Instance, inputChannelsMgr.CommandDispatcher);
			var compositeCellStatusMonitor = new CompositeCellStatusMonitor(_pmuDataStore, pmuContextInternal);
			var packetMapManager = new PacketMapManager(packetInfoMapInternal, new DummyPacketMonitor(), null);
			var daDataPersister = new DelegateConsumer<List<IRawPacket>>(packets =>
			{
				// Status and packet-map monitors only see the first packet. The composite cell
				// monitor gets the whole list when there are several packets or the first belongs
				// to another PMU.
				if (packets.Count == 0) return;
				var p = packets[0];
				pmuStatusMonitor.ConsumeItem(p);
				packetMapManager.ConsumeItem(p);
				if (packets.Count > 1 || p.PmuId != pmuId)
				{
					compositeCellStatusMonitor.ConsumeItem(packets);
				}
			});
			// Disconnect commands go to the context manager; binary commands are sent to the
			// device as extended frames.
			commandDispatcherInternal.AddConsumer<DisconnectUserCommand>(c37118ContextMgr);
			commandDispatcherInternal.AddConsumer(DelegateConsumer.From<BinaryUserCommand>(r => SendExtendedRawCommand(inputChannelsMgr, r)));
			var pipeline = new C37118Pipeline(inputChannelsMgr, _pmuDataStore, c37118ContextMgr, packetsToC37118Converter,
				new IStoppable[]
				{
					converter,
					compositeCellStatusMonitor,
					commandDispatcherInternal,
					dataPersister,
					pmuStatusMonitor,
					ImmediateWorkDispatcher.From<List<IRawPacket>>(converter).To(daDataPersister),
					ImmediateWorkDispatcher.From<List<IRawPacket>>(converter).To(dataPersister)
				}
			)
			{
				PmuId = pmuId
			};
			return pipeline;
		}

		private void SendExtendedRawCommand(C37118InputChannelsManager inputChannelsMgr, BinaryUserCommand cmd)
		{
			// The key always has bit 0x40 set, so it is never zero.
			byte le = (byte)(StaticRandom.Next() | 0x40);
			Log.InfoFormat("Sending extended frame data:\r\n{0}", cmd.Data.AsIndexable().DumpToFormattedHexString(16));
			// The payload is the constant byte, then the key byte, then each data byte XORed with
			// the key. For example, key 0x41 and data byte 0x01 give 0x40.
			byte[] payload = new byte[cmd.Data.Length + 2];
			payload[0] = 0x58;
			payload[1] = le;
			for (int i = 0; i < cmd.Data.Length; ++i)
			{
				payload[i + 2] = (byte)(le ^ cmd.Data[i]);
			}
			inputChannelsMgr.SendExtendedCommandFrame(payload.AsIndexable(), 0x108);
		}

		[Description("Raised when NewPipelineCreated.")]
		public event Action<IPipelineFactory, Pipeline> NewPipelineCreated;

		public virtual void OnNewPipelineCreated(Pipeline p)
		{
			// Copying the delegate first means a handler removed on another thread between the
			// null check and the call cannot cause a NullReferenceException.
			var handler = NewPipelineCreated;
			if (handler != null) handler(this, p);
		}
	}
}
