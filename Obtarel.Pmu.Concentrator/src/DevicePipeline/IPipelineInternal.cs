/*
 * Internal pipeline surface that lets components fetch a sibling worker by type and push command
 * responses out through the pipeline.
 */
using System.Net.NetworkInformation;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Remoting;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    public interface IPipelineInternal : IPipeline, IWorker, IStoppable
    {
        T GetWorker<T>() where T : IStoppable;
        void SendCommandResponse(IInterProcMessage msg);
    }
}
