/*
 * Current and default frame rate of a device. Consumers can only read them; the internal interface
 * redeclares both properties with setters.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.FpsManagement
{
    public interface ICurrentSpeedState
    {
        Fps CurrentFps { get; }
        Fps DefaultFps { get; }
    }

    internal interface ICurrentSpeedStateInternal : ICurrentSpeedState
    {
        new Fps CurrentFps { get; set; }
        new Fps DefaultFps { get; set; }
    }
}
