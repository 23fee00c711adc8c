namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    /// <summary>
    /// A request that a pipeline's worker hands up to the PDC (through Pipeline.PdcRequest).
    /// </summary>
    public interface IPdcRequest
    {
    }
}
