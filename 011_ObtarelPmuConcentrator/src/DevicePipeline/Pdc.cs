using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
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
        private readonly List<Pipeline> _pipelines = new List<Pipeline>();
        private readonly object _lock = new object();
        private MessageServer _messageServer;
        private Timer _statusTimer;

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
            get { return GetPipelineList().Where(p => p.IsValid()).Select(p => p.PmuId).Distinct().Count(); }
        }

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
            lock (_lock)
                return _pipelines.Cast<IPipeline>().ToList();
        }

        /// <summary>
        /// The newest running pipeline of the PMU, or null.
        /// </summary>
        public IPipeline GetPipeline(int pmuId)
        {
            lock (_lock)
                return _pipelines.LastOrDefault(p => p.PmuId == pmuId);
        }

        public void Start()
        {
            foreach (var factory in _pipelineFactories)
            {
                factory.NewPipelineCreated += Factory_NewPipelineCreated;
                factory.Start();
            }

            // The console's link: its user commands go to their PMU, the answers and the live status go back
            _messageServer = new MessageServer("PDC", 49032);
            _messageServer.Dispatcher.AddConsumer(DelegateConsumer.From<UserCommandDTO>(dto =>
            {
                var response = AcceptUserCommand(dto);
                if (response != null)
                    _messageServer.Dispatcher.Dispatch(response);
            }));
            UserCommandReady += (sender, msg) => _messageServer.Dispatcher.Dispatch(msg);
            _statusTimer = new Timer("PdcRealTimeState", TimeSpan.FromSeconds(5), ConcurrencyMode.SkipOverlapping);
            _statusTimer.Elapsed += (sender, e) => _messageServer.Dispatcher.Dispatch(GetRealTimeState());
            _statusTimer.Start();
        }

        /// <summary>
        /// The state of each identified PMU's newest pipeline, as the console draws it.
        /// </summary>
        public RealTimeState GetRealTimeState()
        {
            return new RealTimeState(GetPipelineList().Where(p => p.IsValid()).Select(p => p.PmuId).Distinct()
                .Select(id => GetPipeline(id).GetDataStore().PmuContext)
                .Select(ctx => new StatusData
                {
                    DeviceId = ctx.PmuId,
                    DeviceName = ctx.Name,
                    GridFreq = ctx.GridFrequency,
                    SerialNumber = ctx.SerialNumber,
                    CurrentMode = ctx.CurrentMode,
                    TargetMode = ctx.TargetMode,
                    PmuProperties = ctx.Properties,
                }));
        }

        public void Stop()
        {
            _statusTimer.Dispose();
            _messageServer.Dispose();
            foreach (var factory in _pipelineFactories)
            {
                factory.NewPipelineCreated -= Factory_NewPipelineCreated;
                factory.Stop();
            }
            foreach (var pipeline in GetPipelineList())
                pipeline.Stop();
        }

        public UserCommandDTO AcceptUserCommand(UserCommandDTO item)
        {
            var pipeline = GetPipeline(item.PmuId);
            if (pipeline == null)
            {
                Log.Warn("User command for PMU#" + item.PmuId + " which is not connected: " + item.Command);
                return null;
            }
            var response = pipeline.SendUserCommand(item.Command);
            return response == null ? null : new UserCommandDTO(item.PmuId, response);
        }

        private void Factory_NewPipelineCreated(IPipelineFactory factory, Pipeline pipeline)
        {
            lock (_lock)
                _pipelines.Add(pipeline);

            pipeline.Stopped += Pipeline_Stopped;
            pipeline.WorkersException += Pipeline_WorkersException;
            pipeline.FrameParsed += Pipeline_FrameParsed;
            pipeline.ValidPmuDeviceConnected += Pipeline_ValidPmuDeviceConnected;
            pipeline.ContextModeChanged += Pipeline_ContextModeChanged;
            pipeline.WatchdogTimeout += Pipeline_WatchdogTimeout;
            pipeline.CommandResponse += Pipeline_CommandResponse;

            PipelineAdded(this, pipeline);
            pipeline.Start();
        }

        private void Pipeline_Stopped(IPipeline pipeline)
        {
            var p = (Pipeline)pipeline;
            p.Stopped -= Pipeline_Stopped;
            p.WorkersException -= Pipeline_WorkersException;
            p.FrameParsed -= Pipeline_FrameParsed;
            p.ValidPmuDeviceConnected -= Pipeline_ValidPmuDeviceConnected;
            p.ContextModeChanged -= Pipeline_ContextModeChanged;
            p.WatchdogTimeout -= Pipeline_WatchdogTimeout;
            p.CommandResponse -= Pipeline_CommandResponse;

            lock (_lock)
                _pipelines.Remove(p);

            PmuConnectionClosed(this, pipeline);
            PipelineRemoved(this, pipeline);
        }

        private void Pipeline_WorkersException(IPipeline sender, Exception e)
        {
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
            UserCommandReady(this, msg);
        }
    }
}
