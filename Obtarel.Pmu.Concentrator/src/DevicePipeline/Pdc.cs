/*
 * Keeps the list of running pipelines that the factories hand over: it wires each pipeline's
 * events to re-raised Pdc events when the pipeline arrives, and unwires and drops it when it
 * stops. _pipelines is only touched under _lock and readers get copies, so pipeline threads and
 * console requests can share it. Start also opens a message server on the console port. User
 * commands go to the newest pipeline of their PMU, and answers come back through UserCommandReady.
 * Two timers push a light status every second and the full status every 5 seconds. Stop undoes
 * Start in reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Log4Net;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.DelayedAnalysis.FrameCheck;
using Obtarel.Pmu.Concentrator.PmuState.Consumers;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    /// <summary>
    /// The concentrator: starts the pipeline factories, starts and keeps each pipeline they create
    /// until it stops, forwards the pipelines' events and hands user commands to the pipeline of
    /// their PMU.
    /// </summary>
    public class Pdc : IPdc
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Pdc));

        private readonly IPipelineFactory[] _pipelineFactories;
        /// <summary>
        /// Pipelines in the order they were added; guarded by _lock, so read it only through
        /// GetPipelineList or GetPipeline.
        /// </summary>
        private readonly List<Pipeline> _pipelines = new List<Pipeline>();
        private readonly object _lock = new object();
        private MessageServer _messageServer;
        private Timer _statusTimer;
        private Timer _lightStatusTimer;

        public Pdc(IRepoFactory repoFactory, IDataStoreFactory dataStoreFactory, EventTriggeringManager eventTriggering,
            params IPipelineFactory[] pipelineFactories)
        {
            RepoFactory = repoFactory;
            DataStoreFactory = dataStoreFactory;
            EventTriggering = eventTriggering;
            _pipelineFactories = pipelineFactories;
        }

        public IRepoFactory RepoFactory { get; }
        public IDataStoreFactory DataStoreFactory { get; }
        public EventTriggeringManager EventTriggering { get; }

        public int DeviceCount
        {
            // Counts distinct PMU ids among valid pipelines: two valid pipelines for PMU 5 and one
            // for PMU 7 give 2.
            get { return GetPipelineList().Where(p => p.IsValid()).Select(p => p.PmuId).Distinct().Count(); }
        }

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when
        /// nothing has subscribed.
        /// </summary>
        public event PdcEventArgs<IPipeline> PipelineRemoved = delegate { };
        public event PdcEventArgs<IPipeline> PipelineAdded = delegate { };
        public event PdcEventArgs<IPipeline> PmuConnectionClosed = delegate { };
        public event PdcEventArgs<IPipeline> AtCommandsDetected = delegate { };
        public event PipelineEventHandler<byte[]> PipelinePortDataReceived = delegate { };
        public event PipelineEventHandler<TimeoutEventArgs> ReceiveWatchdogTimeout = delegate { };
        public event PipelineEventHandler<MeasurementPacket> PipelineEntityProduced = delegate { };
        public event PipelineEventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected = delegate { };
        public event PipelineEventHandler<ContextChangeEventArgs> ContextModeChanged = delegate { };
        public event PipelineEventHandler<Exception> PipelineException = delegate { };
        public event PdcEventArgs<IInterProcMessage> UserCommandReady = delegate { };

        /// <summary>
        /// The pipelines running now, oldest first.
        /// </summary>
        public IList<IPipeline> GetPipelineList()
        {
            // Returns a copy made under the lock, so callers can iterate it while pipelines are
            // added or removed.
            lock (_lock)
                return _pipelines.Cast<IPipeline>().ToList();
        }

        /// <summary>
        /// The newest running pipeline of the PMU, or null.
        /// </summary>
        public IPipeline GetPipeline(int pmuId)
        {
            // Pipelines are appended as they arrive, so the last match is the newest one for that
            // PMU.
            lock (_lock)
                return _pipelines.LastOrDefault(p => p.PmuId == pmuId);
        }

        public void Start()
        {
            // The handler is attached before factory.Start, so a pipeline created while the
            // factory starts is not missed.
            foreach (var factory in _pipelineFactories)
            {
                factory.NewPipelineCreated += Factory_NewPipelineCreated;
                factory.Start();
            }

            // The console's link: its user commands go to their PMU, the answers and the live status go back
            _messageServer = new MessageServer("PDC", Settings.Current.CommMonitor.ConsolePort);
            // A command goes to its PMU's pipeline; a direct answer is sent back at once, and null
            // means there is nothing to send.
            _messageServer.Dispatcher.AddConsumer(DelegateConsumer.From<UserCommandDTO>(dto =>
            {
                var response = AcceptUserCommand(dto);
                if (response != null)
                    _messageServer.Dispatcher.Dispatch(response);
            }));
            _messageServer.Dispatcher.AddConsumer(DelegateConsumer.From<BlockMapRequestDTO>(request =>
            {
                var map = GetBlockMap(request.DeviceId);
                if (map != null)
                    _messageServer.Dispatcher.Dispatch(map);
            }));
            _messageServer.Dispatcher.AddConsumer(DelegateConsumer.From<SendTestSmsDTO>(sms => SmsAlerter.Instance.SendSms(new[] { sms.Phone }, sms.Message)));
            _messageServer.Dispatcher.AddConsumer(DelegateConsumer.From<MailLogFlushDTO>(flush =>
            {
                Log.Warn("Mail log flush requested: " + flush.Reason);
                DelayedSendSmtpAppender.ForceFlush(flush.Reason);
            }));
            // Answers that pipelines raise later through CommandResponse reach the console here.
            UserCommandReady += (sender, msg) => _messageServer.Dispatcher.Dispatch(msg);
            // Both status timers use SkipOverlapping; the light state goes every second, and the
            // full state with the C37.118 output statuses every 5 seconds.
            _lightStatusTimer = new Timer("PdcRealTimeStateLight", TimeSpan.FromSeconds(1), ConcurrencyMode.SkipOverlapping);
            _lightStatusTimer.Elapsed += (sender, e) => _messageServer.Dispatcher.Dispatch(GetRealTimeStateLight());
            _lightStatusTimer.Start();
            _statusTimer = new Timer("PdcRealTimeState", TimeSpan.FromSeconds(5), ConcurrencyMode.SkipOverlapping);
            _statusTimer.Elapsed += (sender, e) => _messageServer.Dispatcher.Dispatch(GetRealTimeState());
            _statusTimer.Elapsed += (sender, e) => _messageServer.Dispatcher.Dispatch(C37_118.C37118OutputChannelState.CreateStatuses(DataStoreFactory));
            _statusTimer.Start();
        }

        /// <summary>
        /// The state of each PMU the service knows, online or not, as the console draws it.
        /// </summary>
        public RealTimeState GetRealTimeState()
        {
            // Stores with a PmuId of zero or less are left out.
            return new RealTimeState(DataStoreFactory.GetAllStores().Where(store => store.PmuId > 0).Select(CreateStatusData));
        }

        /// <summary>
        /// What changes each second for the PMUs online now: mode, last packet and request state.
        /// </summary>
        public RealTimeStateLight GetRealTimeStateLight()
        {
            // Only stores with a positive PmuId whose context reports online are included.
            return new RealTimeStateLight(DataStoreFactory.GetAllStores().Where(store => store.PmuId > 0 && store.PmuContext.IsOnline())
                .Select(store => new StateDataLight
                {
                    DeviceId = store.PmuId,
                    CurrentMode = store.PmuContext.CurrentMode,
                    Packet = store.CommStatus.LastPacket == null ? null : MeasPacketInfoDTO.From(store.CommStatus.LastPacket),
                    TimeOfLastNewPacket = store.Statistics.TimeLastNewItemReceived.Ticks,
                    TimeOfLastOldPacket = store.Statistics.TimeLastOldItemReceived.Ticks,
                    IsFrameRequestActive = store.CommStatus.IsFrameRequestActive,
                }));
        }

        /// <summary>
        /// The packet map of a PMU the service knows, or null.
        /// </summary>
        public BlockMapResponseDTO GetBlockMap(int pmuId)
        {
            // The first store with the id is used; if there is none, the caller sends no reply.
            var store = DataStoreFactory.GetAllStores().FirstOrDefault(s => s.PmuId == pmuId);
            if (store == null)
                return null;
            var map = store.PacketMap.PacketMapView;
            return new BlockMapResponseDTO(pmuId, map.TotalMapRange, map.GetRangesImage());
        }

        private static StatusData CreateStatusData(IDataStore store)
        {
            var ctx = store.PmuContext;
            var stats = store.Statistics;
            // The position reported by GPS is preferred, and the one stored in the context is the
            // fallback.
            var location = store.GpsState.Location ?? ctx.GpsLocation;
            var sd = store.SdCardStatus;
            var battery = store.BatteryStatus;
            var comm = store.CommStatus;
            // Missing values turn into defaults: a null firmware version gives 0, null SD sizes
            // give 0, and no upload state gives the default mode and progress 0. Progress is
            // multiplied by 100 and truncated by the byte cast, so 0.456 gives 45. Times are sent
            // as DateTime ticks.
            return new StatusData
            {
                DeviceId = store.PmuId,
                DeviceName = ctx.Name,
                FwVersion = ctx.FwVersion == null ? 0 : Entities.FwVersion.ToInt64(ctx.FwVersion),
                GridFreq = ctx.GridFrequency,
                SerialNumber = ctx.SerialNumber,
                Latitude = location.IsInvalid() ? (double?)null : location.Latitude,
                Longitude = location.IsInvalid() ? (double?)null : location.Longitude,
                Address = location?.Address,
                CurrentMode = ctx.CurrentMode,
                TargetMode = ctx.TargetMode,
                UploadMode = ctx.UploadState?.Mode ?? default(FlashUploadMode),
                UploadProgress = (byte)(100 * (ctx.UploadState?.Progress ?? 0)),
                SdStatus = new SdCardInfoDTO
                {
                    StorageStatus = sd.StorageStatus,
                    MemoryUsed = (uint)(sd.MemoryUsed ?? 0),
                    TotalMemory = (uint)(sd.CardCapacity ?? 0),
                    SdHardwareExists = sd.SdHardwareExists,
                    OldestReportedCardFrame = (uint)sd.OldestReportedCardFrame,
                },
                DroppedFramesLast30min = store.NetworkState.TotalDropCount,
                ConnectionQuality = store.NetworkState.ConnectionQualityPercent,
                BatteryStatus = new BatteryStatusDTO
                {
                    PercentFull = (int)battery.PercentRemaining,
                    ChargerStatus = battery.ChargerStatus,
                    TimeRemaining = battery.TimeRemaining,
                    Voltage = (float)battery.BatteryVoltage,
                },
                TimeLastConnected = stats.TimeLastConnected.Ticks,
                TimeLastDisconnected = stats.TimeLastDisconnected.Ticks,
                TimeOfLastNewPacket = stats.TimeLastNewItemReceived.Ticks,
                TimeOfLastOldPacket = stats.TimeLastOldItemReceived.Ticks,
                TimeOfLastLostPacket = stats.TimeLastTooOldItemReceived.Ticks,
                TimeOfLastBusyError = store.BusyErrorStatus.LastTimeBusyReceived.Ticks,
                IsFrameRequestActive = comm.IsFrameRequestActive,
                LastSentCommand = comm.LastSentCommand == null ? null
                    : new PmuCommandDTO { CommandName = comm.LastSentCommand.Command.ToString(), TimeSentUTC = comm.LastSentCommand.TimeSentUTC },
                LastPacket = comm.LastPacket == null ? null : MeasPacketInfoDTO.From(comm.LastPacket),
                LastOldPacket = comm.LastOldPacket == null ? null : MeasPacketInfoDTO.From(comm.LastOldPacket),
                NumberOfPendingWfReqs = stats.NumberOfPendingWaveformRequests,
                NumberOfPendingExportReqs = stats.NumberOfPendingExportRequests,
                PmuProperties = ctx.Properties,
                DeviceFunctions = ctx.Functions?.ActiveFunctions ?? DeviceFunctions.None,
                ModemFunctions = ctx.ObtarelLink?.Functions ?? default(ModemFunctions),
                ModemFwVersion = ctx.ObtarelLink?.FwVersion == null ? 0 : Entities.FwVersion.ToInt64(ctx.ObtarelLink.FwVersion),
            };
        }

        public void Stop()
        {
            // Status output and the console link are shut down before the pipelines they read
            // from.
            _statusTimer.Dispose();
            _lightStatusTimer.Dispose();
            _messageServer.Dispose();
            foreach (var factory in _pipelineFactories)
            {
                // Each factory is unhooked before it stops, so a pipeline it creates meanwhile is
                // not added.
                factory.NewPipelineCreated -= Factory_NewPipelineCreated;
                factory.Stop();
            }
            // Iterates a snapshot, since Pipeline_Stopped removes entries from _pipelines.
            foreach (var pipeline in GetPipelineList())
                pipeline.Stop();
        }

        public UserCommandDTO AcceptUserCommand(UserCommandDTO item)
        {
            // Goes to the newest pipeline of the PMU; if there is none, the command is logged and
            // dropped.
            var pipeline = GetPipeline(item.PmuId);
            if (pipeline == null)
            {
                Log.Warn("User command for PMU#" + item.PmuId + " which is not connected: " + item.Command);
                return null;
            }
            var response = pipeline.SendUserCommand(item.Command);
            // A null response means no immediate answer; otherwise the response is wrapped with
            // the PMU id for the console.
            return response == null ? null : new UserCommandDTO(item.PmuId, response);
        }

        private void Factory_NewPipelineCreated(IPipelineFactory factory, Pipeline pipeline)
        {
            // Added under the lock before the events are wired, so GetPipeline finds it as soon as
            // it starts.
            lock (_lock)
                _pipelines.Add(pipeline);

            pipeline.Stopped += Pipeline_Stopped;
            pipeline.WorkersException += Pipeline_WorkersException;
            pipeline.FrameParsed += Pipeline_FrameParsed;
            pipeline.ValidPmuDeviceConnected += Pipeline_ValidPmuDeviceConnected;
            pipeline.ContextModeChanged += Pipeline_ContextModeChanged;
            pipeline.WatchdogTimeout += Pipeline_WatchdogTimeout;
            pipeline.CommandResponse += Pipeline_CommandResponse;

            // Raised before pipeline.Start, so listeners can attach to the pipeline before it
            // begins producing events.
            PipelineAdded(this, pipeline);
            pipeline.Start();
        }

        private void Pipeline_Stopped(IPipeline pipeline)
        {
            // Stopped is only subscribed on Pipeline instances, so the cast holds.
            var p = (Pipeline)pipeline;
            // Detaches exactly the handlers wired in Factory_NewPipelineCreated, releasing the
            // pipeline's delegates that point at this Pdc.
            p.Stopped -= Pipeline_Stopped;
            p.WorkersException -= Pipeline_WorkersException;
            p.FrameParsed -= Pipeline_FrameParsed;
            p.ValidPmuDeviceConnected -= Pipeline_ValidPmuDeviceConnected;
            p.ContextModeChanged -= Pipeline_ContextModeChanged;
            p.WatchdogTimeout -= Pipeline_WatchdogTimeout;
            p.CommandResponse -= Pipeline_CommandResponse;

            lock (_lock)
                _pipelines.Remove(p);

            // Listeners hear of the closed connection first, then of the removal.
            PmuConnectionClosed(this, pipeline);
            PipelineRemoved(this, pipeline);
        }

        private void Pipeline_WorkersException(IPipeline sender, Exception e)
        {
            // Logged here once, then passed on to PipelineException listeners.
            Log.Error(sender + ": worker exception", e);
            PipelineException(sender, e);
        }

        private void Pipeline_FrameParsed(IPipeline sender, MeasurementPacket packet)
        {
            PipelineEntityProduced(sender, packet);
        }

        private void Pipeline_ValidPmuDeviceConnected(IPipeline sender, ContextChangeEventArgs e)
        {
            ValidPmuDeviceConnected(sender, e);
        }

        private void Pipeline_ContextModeChanged(IPipeline sender, ContextChangeEventArgs e)
        {
            ContextModeChanged(sender, e);
        }

        private void Pipeline_WatchdogTimeout(IPipeline sender, TimeoutEventArgs e)
        {
            ReceiveWatchdogTimeout(sender, e);
        }

        private void Pipeline_CommandResponse(IPipeline sender, IInterProcMessage msg)
        {
            // Unlike the other forwarders, this one passes the Pdc as the sender, not the
            // pipeline; Start sends these messages on to the console.
            UserCommandReady(this, msg);
        }
    }
}
