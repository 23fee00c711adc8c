/*
 * Creates pipelines between Start and Stop and announces each one through NewPipelineCreated.
 */
using System;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    public interface IPipelineFactory : IDisposable
    {
        event Action<IPipelineFactory, Pipeline> NewPipelineCreated;
        void Start();
        void Stop();
    }
}
