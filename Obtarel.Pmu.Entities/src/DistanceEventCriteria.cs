/*
 * Criteria for a distance event from 0 to 4. Diff and CurrentDiff alias Differential, CurrentLevel
 * aliases Overcurrent, and VoltageCurrentAngle aliases UiPhi.
 */
namespace Obtarel.Pmu.Entities
{
    public enum DistanceEventCriteria
    {
        None = 0, //! No criteria
        Differential = 1,
        Quadrilateral = 2,
        Overcurrent = 3,
        UiPhi = 4,

        Diff = Differential,
        CurrentDiff = Differential,
        CurrentLevel = Overcurrent,
        VoltageCurrentAngle = UiPhi,
    }
}
