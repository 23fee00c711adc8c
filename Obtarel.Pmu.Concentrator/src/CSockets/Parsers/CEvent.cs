/*
 * Enumerations that label an event by its trigger kind and by whether it started or ended.
 */
namespace Obtarel.Pmu.Concentrator.CSockets.Parsers
{
    public enum CEventSource
    {
        Unknown = 0,
        AbsTrig,
        RelTrig,
        DiffTrig,
    }

    public enum CEventType
    {
        None,
        Started,
        Ended
    }
}
