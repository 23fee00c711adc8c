/*
 * Outcome of an analysis from 0 to 3; NA, Error, Invalid and Valid are aliases.
 */
namespace Obtarel.Pmu.Entities
{
    public enum AnalysisResultType
    {
        Undefined = 0,
        Failed,
        Success,

        NA = Undefined,
        Error = Failed,
        Invalid = Failed,
        Valid = Success,
        MinMax = 3,
    }   
}
