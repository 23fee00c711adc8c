/*
 * Chooses which timestamp aligns frames during concentration: phasor time or receive time.
 */
namespace Obtarel.Pmu.Concentrator
{
    public enum ConcentrationReferenceTime
    {
        Undefined = 0,
        PhasorTimestamp = 1,
        ReceivedTimestamp = 2
    }
}
