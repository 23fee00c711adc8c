/*
 * Declares the contract for the concentrator that holds the per-device pipelines. It exposes the
 * repository and data store factories, lookup by device id, start and stop, a user-command entry
 * point and a set of events. Events come in two shapes: concentrator-level ones name the
 * concentrator as sender, while pipeline-level ones name the single pipeline that raised them.
 */
using Obtarel.Pmu.Concentrator.BurstRequests;
using Obtarel.Pmu.Concentrator.DelayedAnalysis.FrameCheck;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Consumers;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    public delegate void PdcEventArgs<T>(IPdc sender, T args);
    /// <summary>
    /// Handlers of these events get the pipeline itself as sender, so a listener can tell devices
    /// apart without a lookup.
    /// </summary>
    public delegate void PipelineEventHandler<T>(IPipeline sender, T args);

    /// <summary>
    /// Owns the device pipelines and forwards their events to listeners.
    /// </summary>
    public interface IPdc
    {
        int DeviceCount { get; }

        IRepoFactory RepoFactory { get; }

        IDataStoreFactory DataStoreFactory { get; }

        /// <summary>
        /// The key is the device id, as used by the per-device consumers.
        /// </summary>
        IPipeline GetPipeline(int pmuId);

        EventTriggeringManager EventTriggering { get; }

        event PdcEventArgs<IPipeline> PipelineRemoved;
        event PdcEventArgs<IPipeline> PipelineAdded;
        event PdcEventArgs<IPipeline> PmuConnectionClosed;
        event PdcEventArgs<IPipeline> AtCommandsDetected;
        event PipelineEventHandler<byte[]> PipelinePortDataReceived;
        event PipelineEventHandler<TimeoutEventArgs> ReceiveWatchdogTimeout;
        event PipelineEventHandler<MeasurementPacket> PipelineEntityProduced;
        event PipelineEventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected;
        event PipelineEventHandler<ContextChangeEventArgs> ContextModeChanged;

        /// <summary>
        /// The exception is the payload and the failing pipeline is the sender.
        /// </summary>
        event PipelineEventHandler<System.Exception> PipelineException;

        void Start();
        void Stop();

        /// <summary>
        /// Accepts a user command and returns a DTO in response.
        /// </summary>
        UserCommandDTO AcceptUserCommand(UserCommandDTO item);
        event PdcEventArgs<IInterProcMessage> UserCommandReady;
    }
}
