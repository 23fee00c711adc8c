namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Criteria of distance events by where they place the fault.
    /// </summary>
    public static class TriggerCriteria
    {
        /// <summary>
        /// A differential criterion fires only for a fault inside the protected line.
        /// </summary>
        public const DistanceEventCriteria Internal = DistanceEventCriteria.Differential;
    }
}
