/*
 * A compensator exposes its clamp setup and applies to a mutable phasor; CompensatorProvider
 * builds one from a setup and group.
 */
namespace Obtarel.Pmu.Entities
{
    public interface ICompensator
    {
        IClampSetup ClampSetup { get; }
        void ApplyToPhasor(IMutableMeasurement phasor);
    }

    public delegate ICompensator CompensatorProvider(
        MeasurementSetup setup,
        MeasurementGroup group);
}
