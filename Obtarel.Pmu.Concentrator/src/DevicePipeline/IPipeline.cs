/*
 * Public view of a per-device processing pipeline: its identity, creation time and access to data
 * stores. It also raises events when it stops, when workers throw, when frames are parsed, when a
 * valid device connects or the context mode changes, and when command responses or concentrator
 * requests come out.
 */
using System;
using Obtarel.Pmu.Concentrator.BurstRequests.Consumers;
using Obtarel.Pmu.Concentrator.PmuState.Consumers;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    public interface IPipeline : IWorker, IStoppable
    {
        int PmuId { get; }
        DateTime TimeCreated { get; }

        IDataStoreFactory DataStoreFactory { get; }

        event Action<IPipeline> Stopped;
        event PipelineEventHandler<Exception> WorkersException;
        event PipelineEventHandler<MeasurementPacket> FrameParsed;
        event PipelineEventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected;

        event PipelineEventHandler<ContextChangeEventArgs> ContextModeChanged;
        event PipelineEventHandler<IInterProcMessage> CommandResponse;
        event PipelineEventHandler<IPdcRequest> PdcRequest;
    }
}
