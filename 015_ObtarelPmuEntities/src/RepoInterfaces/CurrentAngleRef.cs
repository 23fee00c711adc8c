namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    /// <summary>
    /// Chooses which voltage phasor current angles are measured against.
    /// </summary>
    public enum CurrentAngleRef
    {
        LocalPmuVoltage,
        ReferencePmuVoltage
    }
}
