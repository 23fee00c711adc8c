namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Outcome of an analysis. Undefined (0) is the default.
    /// </summary>
    public enum AnalysisResultType
    {
        Undefined = 0,
        Failed,
        Success,

        // Names used by the other parts.
        NA = Undefined,
        Error = Failed,
        Invalid = Failed,
        Valid = Success,
        MinMax = 3,
    }   
}
