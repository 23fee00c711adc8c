/*
 * Battery charger state from 0 to 3 with aliases; Invalid is -1, outside that range.
 */
namespace Obtarel.Pmu.Entities
{
    public enum ChargerStatus
    {
        PresentButNotCharging = 0,
        TrickleCharging = 1,
        RapidCharging = 2,
        NotPresent = 3,
        NoBattery = NotPresent,
        RapidCharge = RapidCharging,
        TrickleCharge = TrickleCharging,
        // No status known.
        Invalid = -1,
    }
}
