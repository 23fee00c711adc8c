/*
 * Severity levels of an alarm, with fixed numeric values from 0 to 3.
 */
namespace Obtarel.Pmu.Concentrator
{
    public enum AlarmType
    {
        Info = 0,
        Warning = 1,
        Failure = 2,
        Event = 3
    }
}
