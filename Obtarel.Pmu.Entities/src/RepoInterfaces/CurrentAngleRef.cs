/*
 * Angle references: 0 is local, 1 is the reference PMU and 2 is absolute. Every other name is an
 * alias; for example, InvalidAngle equals Absolute and RemoteOrLocalAngle equals
 * ReferencePmuVoltage.
 */
namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public enum CurrentAngleRef
    {
        LocalPmuVoltage,
        ReferencePmuVoltage,

        Absolute = 2,
        Local = LocalPmuVoltage,
        LocalMagnitude = LocalPmuVoltage,
        PhaseIrelativeToPrimaryUangle = LocalPmuVoltage,
        InvalidAngle = Absolute,
        Relative = ReferencePmuVoltage,
        RelativeToReferencePmu = ReferencePmuVoltage,
        RemoteOrLocalAngle = ReferencePmuVoltage,
    }
}
