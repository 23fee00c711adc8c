/*
 * Ties a pipeline to the port it uses and to its parent Pdc.
 */
using Obtarel.Connections.Ports;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    public interface IPipelineInfo
    {
        Pipeline Pipeline { get; }
        IPort Port { get; }
        Pdc ParentPdc { get; }
    }
}
